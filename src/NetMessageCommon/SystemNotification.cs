/*
 * Protobuf message with six required fields: a notification type, a title, a text in context, a
 * broadcast flag, a force-relogin flag and a user id. Because every field is required, bools and
 * numbers are written even when they hold false or 0.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"SystemNotification")]
    public class SystemNotification : global::ProtoBuf.IExtensible
    {
        public SystemNotification() { }

        private SystemNotificationType _systemNotificationType;
        private string _title;
        private string _context;
        private bool _broadcast;
        private bool _forceRelogin;
        private long _userId;

        /// <summary>
        /// The enum is written as its integer value, so SystemNotificationType numbering must match
        /// on both sides.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"systemNotificationType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public NetMessageCommon.SystemNotificationType systemNotificationType
        {
            get { return _systemNotificationType; }
            set { _systemNotificationType = value; }
        }
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"title", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string title
        {
            get { return _title; }
            set { _title = value; }
        }
        [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name = @"context", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string context
        {
            get { return _context; }
            set { _context = value; }
        }
        /// <summary>
        /// The two flags are separate bools written as 0 or 1. Nothing here links userId to
        /// broadcast.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name = @"broadcast", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public bool broadcast
        {
            get { return _broadcast; }
            set { _broadcast = value; }
        }
        [global::ProtoBuf.ProtoMember(5, IsRequired = true, Name = @"forceRelogin", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public bool forceRelogin
        {
            get { return _forceRelogin; }
            set { _forceRelogin = value; }
        }
        /// <summary>
        /// Written as a 64-bit varint.
        /// </summary>
        [global::ProtoBuf.ProtoMember(6, IsRequired = true, Name = @"userId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public long userId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        /// <summary>
        /// Storage for undeclared fields, created only when requested.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
