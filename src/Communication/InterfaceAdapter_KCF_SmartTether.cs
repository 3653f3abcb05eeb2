/*
 * Emulates a KCF Smart Tether on a raw port by collecting incoming bytes into two-byte commands.
 * When a command starts with 0xff or 0x01, the second byte triggers a reply: the shared Response
 * is filled with the ROV's navigation yaw and depth, and its 13-byte frame goes to Rx. Bytes of
 * any other command are passed on with Write. The reply frame is the surface id, 'I', heading as
 * sin/cos words, two zero bytes, depth, two more zero bytes and a checksum. ROV must be set before
 * data arrives, or the reply step throws NullReferenceException.
 */
using System;
using System.Xml.Serialization;


namespace SolviVia.Communication
   {
   [XmlRoot("InterfaceAdapter_KCF_SmartTether")]
   [Serializable]
   public class InterfaceAdapter_KCF_SmartTether : Protocol_PRO4_InterfaceAdapter
   {
   private ROV rov;
   /// <summary>
   /// XmlIgnore keeps the live ROV reference out of XML serialization.
   /// </summary>
   [XmlIgnore]
   public ROV ROV
   {
   get { return rov; }
   set { rov = value; }
   }

   /// <summary>
   /// The index returns to 0 when it reaches 2 or after an 'I' byte, so it is always 0 or 1 before
   /// the next store.
   /// </summary>
   byte[] InCommand = new byte[ 2 ];
   int InCommandIndex = 0;
   /// <summary>
   /// One Response object is reused for every reply, but its Command getter builds a new array on
   /// each call.
   /// </summary>
   Protocol_KCF_SmartTether_Unified_Response Response = new Protocol_KCF_SmartTether_Unified_Response();
   public InterfaceAdapter_KCF_SmartTether()
   {
   // Start with longer timeout to allow for Pro4 startup
   CommsTimeout = 100;
   }

   public override string DeviceName
   {
   get { return "KCF Smart Tether"; }
   set { }
   }

   public override uint ExpectedResponseLength
   {
   get { return 13; }
   set { }
   }

   public override bool UsesRawComms
   {
   get { return true; }
   set { }
   }
   public override bool HostInitiatedComms
   {
   get { return true; }
   set { }
   }

   public override void Port_ReceivedData( object sender, SolviVia.Communication.CommPort.DataReceivedArgs dataArg )
      {
      byte[] data = dataArg.buffer;
      
      for( int i = 0; i < data.Length; i++ )
         {
         byte b = data[ i ];
         // For example, bytes 0x01 then 0x05 store at indices 0 and 1, and the reply is sent once
         // the index reaches 2.
         InCommand[ InCommandIndex++ ] = b;
         if( InCommand[ 0 ] == 0xff || InCommand[ 0 ] == 0x01 )
            {
            if( InCommandIndex == 2 )
               {
               Response.heading = ROV.navigation.Yaw;
               Response.depth = ROV.navigation.Depth;
               Rx( Response.Command );
               }
            }
         else
            Write( b );

         // An 'I' byte resets the index early, so the byte after it starts a new command even if
         // only one byte was stored.
         if( b == 'I' || ( InCommandIndex == InCommand.Length ) )
            InCommandIndex = 0;

         }

      }

   class Protocol_KCF_SmartTether_Command
      {
      public virtual byte[] Command
      {
      get { return null; }
      }

      public virtual int Length
      {
      get { return 0; }
      }


      public virtual byte CommandCode
      {
      get { return 0x00; }
      }
      public static byte SurfaceId
      {
      get { return 0x80; }
      }

      /// <summary>
      /// Adds the negation of every byte except the last, wrapping modulo 256, and stores the
      /// result last, so the whole frame sums to 0. For example, 0x80 and 0x49 give 0x80 + 0xB7 =
      /// 0x37, and 0x80 + 0x49 + 0x37 = 0x100, which wraps to 0.
      /// </summary>
      public void CalcChecksum( byte[] buf )
      {
      byte ck = 0;
      for( int i = 0; i < buf.Length - 1; i++ )
         ck += (byte)(-buf[ i ]);
      buf[ buf.Length - 1 ] = ck;

      }
      }



   class Protocol_KCF_SmartTether_Unified_Response : Protocol_KCF_SmartTether_Command
      {
      public double heading;
      public double depth;

      public override int Length
      {
      get { return 13; }
      }

      public override byte CommandCode
      {
      get { return (byte)'I'; }
      }

      public override byte[] Command
      {
      get
         {
         int word;
         // Length is 13 bytes: indices 6, 7, 10 and 11 stay zero, and index 12 holds the checksum.
         byte[] buf = new byte[ Length ];
         buf[ 0 ] = Protocol_KCF_SmartTether_Command.SurfaceId;
         buf[ 1 ] = CommandCode;

         // pro4 sin = pro3 cos
         // pro4 cos = -pro3 sin
         double pro3 = heading - 90;
         // The 90 degree shift puts sin(heading) in the cos field and -cos(heading) in the sin
         // field, scaled by 32768, kept within a short and sent big-endian. Heading 0 gives a sin
         // field of 0x8000 and a cos field of 0; heading 180 a sin field of 0x7FFF.
         short cos = (short)Math.Min( short.MaxValue, 32768 * Math.Cos( ( Math.PI / 180 ) * pro3 ) );
         short sin = (short)Math.Min( short.MaxValue, 32768 * Math.Sin( ( Math.PI / 180 ) * pro3 ) );
         buf[ 2 ] = (byte)( ( sin >>  8 ) & 0xff );
         buf[ 3 ] = (byte)( ( sin >>  0 ) & 0xff );
         buf[ 4 ] = (byte)( ( cos >>  8 ) & 0xff );
         buf[ 5 ] = (byte)( ( cos >>  0 ) & 0xff );
         buf[ 6 ] = 0;
         buf[ 7 ] = 0;



         // Depth is truncated toward zero and its low 16 bits are sent big-endian. For example,
         // 300.7 becomes 300, sent as 0x01 0x2C, while -1 is sent as 0xFF 0xFF.
         word = (int)depth;
         buf[ 8 ]  = (byte)( ( word >> 8 ) & 0xff );
         buf[ 9 ]  = (byte)( ( word >> 0 ) & 0xff );
         word = 0;
         buf[ 10 ] = (byte)( ( word >> 8 ) & 0xff );
         buf[ 11 ] = (byte)( ( word >> 0 ) & 0xff );

         CalcChecksum( buf );
         return buf;
         }
      }
      }
   }   // namespace
}
