/*
 * Two event-argument classes, each carrying a single item object that a handler reads or replaces
 * through its Item property.
 */
using System;

namespace mxLaserDevice
{
public class FIFOItemEventArgs : System.EventArgs
   {
      private FIFOItem _item;
      /// <summary>
      /// Settable, so a handler may swap the item; the constructor stores the passed reference
      /// without a null check.
      /// </summary>
      public  FIFOItem Item
      {
          get {return _item;}
          set {_item=value;}
      }
         public FIFOItemEventArgs(  FIFOItem item   )
         {
               _item = item;
         }
    } // end of class FIFOItemEventArgs



    /// <summary>
    /// KeySendItem EventArgs
    /// </summary>
public class KeySendItemEventArgs : System.EventArgs
   {
      private KeySendItem _item;
      /// <summary>
      /// Same pattern as FIFOItemEventArgs, holding a KeySendItem instead.
      /// </summary>
      public  KeySendItem Item
      {
          get {return _item;}
          set {_item=value;}
      }
         public KeySendItemEventArgs(  KeySendItem item   )
         {
               _item = item;
         }
    } // end of class KeySendItemEventArgs

}
