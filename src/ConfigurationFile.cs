/*
 * Saves and loads one value of type T as XML in a per-user folder under local application data,
 * chosen by SubDirectory. Saving lets exceptions reach the caller, while Load catches every error,
 * traces it and returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;


namespace SolviVia
{
    public class ConfigurationFile<T>
    {
        public T Data;
        private string subDirectory;
        public string SubDirectory
        {
            get { return subDirectory; }
            set { subDirectory = value; }
        }
        public string StandardDirectory
        {
            get
            {                
                // SubDirectory "Controllers" gives "...\SolviVia\Controllers\". The folder is
                // created on every access if it is missing.
                string s = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SolviVia\\" + SubDirectory + "\\";
                if(!Directory.Exists(s))
                    Directory.CreateDirectory(s);
                return s;
            }
        }
        /// <summary>
        /// Writes the Data argument, not the Data field; only SaveFile(filename) saves the field.
        /// AdditionalTypes lists derived types that may appear inside T, and null means there are
        /// none.
        /// </summary>
        public void SaveFile(string filename, T Data, Type[] AdditionalTypes)
        {                        
            using StreamWriter writer = new StreamWriter(StandardDirectory + filename);
            XmlSerializer serializer;
            if (AdditionalTypes != null)
                serializer = new XmlSerializer(typeof(T), AdditionalTypes);
            else
                serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(writer, Data);
            writer.Close();
            
        }
        public void SaveFile(string filename, T Data)
        {
            SaveFile(filename, Data, null);            
        }
        public void SaveFile(string filename)
        {
            SaveFile(filename, Data, null);
        }
        public bool Load(string filename, Type[] AdditionalTypes)
        {
            bool success = true;
            StreamReader reader = null;
            try
            {                
                XmlSerializer deserializer = new XmlSerializer(typeof(T), AdditionalTypes);
                reader = new StreamReader(StandardDirectory + filename);
                // Data is only assigned after a complete successful read, so on any failure the
                // field keeps its earlier value.
                Data = (T)deserializer.Deserialize(reader);
                reader.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error Loading controller config" + StandardDirectory + filename + " " + e.Message);
                success = false;
            }
            if(reader != null) 
                reader.Close();
            return success;
        }
        public bool Load(string filename)
        {
            // Passing an empty array means no extra types are added.
            return Load(filename, new Type[0]);
        }        
    }
}
