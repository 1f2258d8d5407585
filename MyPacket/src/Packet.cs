/*
 * Defines small serializable structs that carry build requests, options, status flags and text
 * messages; each constructor only assigns its arguments to public fields and checks nothing.
 */
using System;
using System.Collections.Generic;

namespace MyPacket
{    
    public class Packet
    {
        public const int Size = 8192;
    }

    /// <summary>
    /// [Serializable] requires every field type to be serializable too; string and bool are, and so
    /// is a List of this struct.
    /// </summary>
    [Serializable]
    public struct StructBuildRequest
    {
        public string Name;
        public bool IsUpdated;
        public bool IsRebuilt;

        /// <summary>
        /// default(StructBuildRequest) leaves Name null and both flags false, so a zeroed value
        /// carries a null name.
        /// </summary>
        public StructBuildRequest(string name, bool updated, bool rebuilt)
        {
            Name = name;
            IsUpdated = updated;
            IsRebuilt = rebuilt;
        }
    }

    [Serializable]
    public struct RequestOptions_Packet
    {
        public bool IsRequest;

        public RequestOptions_Packet(bool request)
        {
            IsRequest = request;
        }
    }

    [Serializable]
    public struct SendTask_Packet
    {
        public List<StructBuildRequest> Requests;

        /// <summary>
        /// The list is stored by reference, so copies of this struct share it and later edits show
        /// through all of them.
        /// </summary>
        public SendTask_Packet(List<StructBuildRequest> req) 
        {
            Requests = req;
        }
    }

    [Serializable]
    public struct SendCancelTask_Packet
    {
        public bool IsSend;

        public SendCancelTask_Packet(bool send)
        {
            IsSend = send;
        }
    }

    [Serializable]
    public struct SendStatus_Packet
    {
        public bool IsWorking;
        
        public SendStatus_Packet(bool working)
        {
            IsWorking = working;
        }
    }

    [Serializable]
    public struct SendOptions_Packet
    {
        public List<string> Names;

        /// <summary>
        /// As in SendTask_Packet, the list is shared, not copied.
        /// </summary>
        public SendOptions_Packet(List<string> names)
        {
            Names = names;
        }
    }

    [Serializable]
    public struct SendStatusMessage_Packet
    {
        public string Message;

        public SendStatusMessage_Packet(string msg)
        {
            Message = msg;
        }
    }

    [Serializable]
    public struct SendMessage_Packet
    {
        public string Message;

        public SendMessage_Packet(string msg)
        {
            Message = msg;
        }
    }

    [Serializable]
    public struct SendTaskMsg_Packet
    {
        public string Message;

        public SendTaskMsg_Packet(string msg)
        {
            Message = msg;
        }
    }
}
