/*
 * Carries the id and device type of a connection attempt as event data for connect-abort handlers.
 */
using System;

namespace ConfigApp.Model
{
    public class ConnectAbortEventArgs : EventArgs
    {
        public string Id;
        public DEVICE_TYPE Type;

        public ConnectAbortEventArgs(String id, DEVICE_TYPE type)
        {
            Id = id;
            Type = type;
        }
    }
}
