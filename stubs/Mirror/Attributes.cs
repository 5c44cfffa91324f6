// Stands in for Mirror's attributes (SyncVar, Command, Server). Without Mirror's weaver they only mark
// code: the stand-in finds [SyncVar] fields by reflection; [Command] and [Server] do nothing.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute
    {
    }
}
