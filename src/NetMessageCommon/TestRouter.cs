/*
 * Protobuf message with a user name, a user id and a test content string, as required fields 1 to
 * 3.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"TestRouter")]
    public class TestRouter : global::ProtoBuf.IExtensible
    {
        public TestRouter() { }

        private string _userName;
        private long _userId;
        private string _testContent;

        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"userName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string userName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        /// <summary>
        /// userId is written as a 64-bit varint, and the two string fields around it use the
        /// default string encoding.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"userId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public long userId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name = @"testContent", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string testContent
        {
            get { return _testContent; }
            set { _testContent = value; }
        }
        /// <summary>
        /// Storage for undeclared fields, created only when requested.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
