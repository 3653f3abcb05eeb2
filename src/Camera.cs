using System;
using System.Collections.Generic;

namespace SolviVia
{
    /// <summary>
    /// Ideal for a SolviVia generic representation of a 
    /// pan/tilt/focus/zoom/iris system...
    /// </summary>
    public class Camera
    {
        //quick commands list - saved/restored as list only
        public List<QuickCommand> QuickCommands;

        //when running a quick command, capture time so 
        //  timing control can be had
        DateTime last_quick_menu_command_time;

        //when inside a command, hold the list of commands 
        //  it decomposed into...
        //just for single command for a single camera...
        List<CameraButtonCommands> working_quick_menu_command;

        public enum CameraButtonCommands
        {
            /// <summary>
            /// RESET and MENU take 0 and 1, the arrows take single bits from 2 up, so RESET doubles
            /// as the all-released state.
            /// </summary>
            RESET, MENU, UP = 2, DOWN = 4, LEFT = 8, RIGHT = 16
        }

        /// <summary>
        /// A composition of button presses using the four arrows and 
        /// menu button.
        /// </summary>
        public class QuickCommand
        {
            public string ShortName;
            public string Description;
            public string Command;

            /// <summary>
            /// Unknown characters are skipped, so "M-UU" yields MENU, UP, UP. Returns null rather
            /// than an empty list when nothing matches, so callers must check for null.
            /// </summary>
            public List<CameraButtonCommands> GetMenuCommands()
            {
                List<CameraButtonCommands> temp = new List<CameraButtonCommands>();

                foreach (char c in Command)
                {
                    switch (c)
                    {
                        case 'X':
                            temp.Add(CameraButtonCommands.RESET);
                            break;
                        case 'M':
                            temp.Add(CameraButtonCommands.MENU);
                            break;
                        case 'U':
                            temp.Add(CameraButtonCommands.UP);
                            break;
                        case 'D':
                            temp.Add(CameraButtonCommands.DOWN);
                            break;
                        case 'L':
                            temp.Add(CameraButtonCommands.LEFT);
                            break;
                        case 'R':
                            temp.Add(CameraButtonCommands.RIGHT);
                            break;
                    }//switch
                }//foreach

                // An empty or all-unknown Command gives null, which CameraQuickCommandRunning
                // treats as not running.
                if (temp.Count == 0) return null;
                return temp;
            }
            public QuickCommand()
            { }
        }//class

        
        
        

        #region control variables
        /// <summary>
        /// Pan and zoom limits stay at 0..0 and Iris_Limit stays null, so any limit check on those
        /// would reject every value or throw.
        /// </summary>
        public Camera()
        {
            Focus_Limit = new int[2];
            Pan_Limit = new int[2];
            Tilt_Limit = new int[2];
            Zoom_Limit = new int[2];

            Tilt_Limit[0] = -80;
            Tilt_Limit[1] = +80;
            Focus_Limit[0] = -100;
            Focus_Limit[1] = +100;

            // A missing or unreadable file leaves QuickCommands null, so indexing it in
            // InvokeCameraQuickCommand would throw.
            LoadQuickCommands();
        }

        /// <summary>
        /// Save the camera's quick commands
        /// </summary>
        public void SaveQuickCommands(string fname)
        {
            ConfigurationFile<List<QuickCommand>> configFile = new ConfigurationFile<List<QuickCommand>>();
            configFile.SaveFile(fname, QuickCommands, new Type[] { typeof(QuickCommand) });
        }
        /// <summary>
        /// Save to default name used by configurator.
        /// </summary>
        public void SaveQuickCommands()
        {
            SaveQuickCommands("cameraQuickMenu.config");
        }

        /// <summary>
        /// Attempt to load the quick menu commands. If failed,
        /// nothing happens and the current QuickCommands list
        /// is left alone. If you want them gone, create a new list.
        /// </summary>
        public bool LoadQuickCommands(string fname)
        {
            ConfigurationFile<List<QuickCommand>> configFile = new ConfigurationFile<List<QuickCommand>>();

            // On failure QuickCommands keeps whatever it held before.
            if (configFile.Load(fname, new Type[] { typeof(QuickCommand) }))
            {
                QuickCommands = configFile.Data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Load the config file using the default name assumed
        /// by the configurator
        /// </summary>
        public bool LoadQuickCommands()
        {
            return LoadQuickCommands("cameraQuickMenu.config");
        }
        
        /// <summary>
        /// Focus is unitless - generic 1000..2000. can be mapped to 
        /// something like f/2, f/3.3, f/4, f/5.5, f/7, f/9, f/11, f/16, f22
        /// </summary>
        public int Focus { get; set; }
        public int[] Focus_Limit { get; set; }

        /// <summary>
        /// zoom is allowed to vary from 110 to 550 and happens to be mm. 
        /// These would have an equal name (already unitless) and be 110 mm 
        /// to 550 mm in the name.
        /// </summary>
        public int Zoom { get; set; }
        public int[] Zoom_Limit { get; set; }

        /// <summary>
        /// Aperature is F-stop - same as focus values...
        /// </summary>
        public int Iris { get; set; }
        public int[] Iris_Limit { get; set; }
        
        /// <summary>
        /// Angle units in degrees, can be represented as +180 to -180
        /// </summary>
        public int Pan { get; set; }
        public int[] Pan_Limit { get; set; }
        /// <summary>
        /// Angle units in degrees, can be represented as +90 to -45
        /// </summary>
        public int Tilt { get; set; }
        public int[] Tilt_Limit { get; set; }

        /// <summary>
        /// May need camera-specific mode here... or this may be for
        /// serial-port communicators...
        /// 
        /// modes include:
        /// Home
        /// Zero
        /// Continuous Pan
        /// Continuous Tilt
        /// Back
        /// Menu
        /// Position Pan/Tilt
        /// Move Pan/Tilt
        /// </summary>
        public int ControlState { get; set; }
        public CameraButtonCommands ManualButtonState { get; set; }

        #endregion control variables

        #region functions
        public void Control_Focus(double val)
        {
            // Both bounds are exclusive, so with limits -100..100 a request of exactly 100 is
            // ignored.
            if (val > Focus_Limit[0] && val < Focus_Limit[1])
                Focus = (int)val;
        }
        public void Control_Focus_Add(double val)
        {
            // A step stops at the limit: Focus 95 plus 10 becomes 100. Fractions are truncated,
            // so 0.5 changes nothing.
            if (val > 0)
            {
                if (Focus < Focus_Limit[1])
                    Focus = Math.Min(Focus + (int)val, Focus_Limit[1]);
            }
            else if (val < 0)
            {
                if (Focus > Focus_Limit[0])
                    Focus = Math.Max(Focus + (int)val, Focus_Limit[0]);
            }
        }
        public void Control_Tilt(double val)
        {
            // Exclusive bounds as with focus: with -80..80, a request of 80 is ignored.
            if (val > Tilt_Limit[0] && val < Tilt_Limit[1])
                Tilt = (int)val;
        }
        /// <summary>
        /// Same limit rule as focus: Tilt 79 plus 5 becomes 80.
        /// </summary>
        public void Control_Tilt_Add(double val)
        {
            if (val > 0)
            {
                if (Tilt < Tilt_Limit[1])
                    Tilt = Math.Min(Tilt + (int)val, Tilt_Limit[1]);
            }
            else if (val < 0)
            {
                if (Tilt > Tilt_Limit[0])
                    Tilt = Math.Max(Tilt + (int)val, Tilt_Limit[0]);
            }
        }


        #endregion functions

        #region menu commands
        
        /// <summary>
        /// Begin a quick-command. This will take a certain amount of time
        /// over which the LRUDM camera commands will be sent to the camera.
        /// </summary>
        /// <param name="index">index of quick command in list</param>
        public void InvokeCameraQuickCommand(int index)
        {
            //claim the list...
            working_quick_menu_command = QuickCommands[index].GetMenuCommands();

            //captue the time...
            last_quick_menu_command_time = DateTime.Now;
        }

        /// <summary>
        /// return true while a quick command is running
        /// </summary>
        public bool CameraQuickCommandRunning
        {
            // True only while presses remain; a finished or never-started command reads false.
            get
            {
                if (working_quick_menu_command != null)
                    if (working_quick_menu_command.Count > 0)
                        return true;
                return false;
            }
        }
        /// <summary>
        /// This must be called regularly - once per frame; returns true
        /// if the quick command is completed.
        /// </summary>
        public bool RunQuickCommand()
        {
            // Treats no command and a finished one alike as complete.
            if (working_quick_menu_command == null || working_quick_menu_command.Count == 0)
                return true;

            // Each press is held until more than 200 ms have passed since the previous one, and
            // RESET is sent in between, so one press every 200 ms marks press boundaries for the
            // camera.
            Double elapsed = (DateTime.Now - last_quick_menu_command_time).TotalMilliseconds;
            //make sure the time is reasonable given input/output comms...
            if (elapsed > 200)
            {
                //go to the next command...
                ManualButtonState = working_quick_menu_command[0];

                //remove the executed command
                working_quick_menu_command.RemoveAt(0);

                //2013-08-30: when the last command does
                //  its thing, set the camera commands to zero
                //  at the same time as determining the list
                //  is empty.
                if (working_quick_menu_command.Count == 0)
                {
                    // Clearing the list on the same call as the last press makes
                    // CameraQuickCommandRunning false right away.
                    working_quick_menu_command = null;
                    return true;
                }
                
                //reset the time
                last_quick_menu_command_time = DateTime.Now;
            }
            else
                ManualButtonState = CameraButtonCommands.RESET;

            // Still in progress; keep calling once per frame.
            return false;
        }

        #endregion menu commands

    }//class
}
