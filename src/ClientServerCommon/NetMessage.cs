/*
 * Carries one network message in one or both of two forms, a decoded protobuf object or its
 * encoded bytes, along with routing and tracing data: a guid, a creation time, a serial number,
 * and a source and target channel with a context mark. A message built from received bytes keeps
 * the register and decodes the object on the first read of ProbuffObject, then caches it.
 * SerializeToMessageContentBuff and DeserializeFromMessageContentBuff fill in whichever form is
 * missing. Source and target can each be set once, and an end whose mark equals
 * ConstantUtil.IntInvalid counts as unset.
 */
using System;
using NetMessageCommon;


namespace ClientServerCommon
{
    // not thread safety
    public class NetMessage
    {
        protected MessageType m_messageId;
        /// <summary>
        /// Decoded message; stays null until the constructor supplies it or it is decoded from
        /// m_messageContentBuff.
        /// </summary>
        protected object m_probuffObject;
        protected byte[] m_messageContentBuff;
        /// <summary>
        /// Set only by the byte-array constructor; it lets ProbuffObject decode the bytes on
        /// demand.
        /// </summary>
        protected ProbuffRegister m_probuffRegister;
        
        /// <summary>
        /// A new random guid for each instance; received messages overwrite it with the sender's
        /// guid through SetGuid.
        /// </summary>
        private Guid m_guid = Guid.NewGuid();
        /// <summary>
        /// ConstantUtil.IntInvalid here means no source is appointed; HasAppointSource and
        /// SetSource both rely on it.
        /// </summary>
        private long m_sourceNetContextMark = ConstantUtil.IntInvalid;
        private long m_targetNetContextMark = ConstantUtil.IntInvalid;
        private int m_serialNumber;

        private bool m_sendSuccessed = false;

        private NetChannel m_sourceNetChannel;
        private NetChannel m_targetNetChannel;

        private DateTime m_generateTime = TimeUtil.NowDateTime();
        private DateTime m_loadTestSocketRecvTime = DateTime.MinValue;
        private DateTime m_loadTestLogicSendTime = DateTime.MinValue;



        /// <summary>
        /// Builds an outgoing message from an already decoded object; the byte form stays null
        /// until it is serialized.
        /// </summary>
        public NetMessage(MessageType messageId, object probuffObject, int serialNumber = 0)
        {
            m_messageId = messageId;
            m_serialNumber = serialNumber;
            m_probuffObject = probuffObject;
        }

        /// <summary>
        /// Builds a message from received bytes and keeps the register so that ProbuffObject can
        /// decode them later.
        /// </summary>
        public NetMessage(MessageType messageId, byte[] messageContentBuff, ProbuffRegister probuffRegister, int serialNumber = 0)
        {
            m_messageId = messageId;
            m_serialNumber = serialNumber;
            m_messageContentBuff = messageContentBuff;
            m_probuffRegister = probuffRegister;
        }


        public byte[] MessageContentBuff
        {
            get
            {
                return m_messageContentBuff;
            }
        }

        public MessageType MessageId
        {
            get
            {
                return m_messageId;
            }
        }

        public object ProbuffObject
        {
            get
            {
                // Returns the cached object when there is one, so a successful decode is never
                // repeated.
                if (m_probuffObject != null)
                {
                    return m_probuffObject;
                }

                // With no register, or no deserializer for MessageId, null is returned and the
                // bytes stay undecoded.
                if (m_probuffRegister != null && m_probuffRegister.HasProbuffDeserializer(MessageId))
                {
                    IProbuffDeserializer probuffDeserializer = m_probuffRegister.getProbuffDeserializer(MessageId);
                    m_probuffObject = probuffDeserializer.deserialize(MessageContentBuff);
                    if (LogUtilServer.LogLevelSetting == LogLevel.Debug)
                    {
                        LogUtilServer.All.Debug("NetMessage Deserialize. " + ToStringDetail());
                    }
                }

                return m_probuffObject;
            }
        }

        public bool SendSuccessed
        {
            get
            {
                return m_sendSuccessed;
            }
            set
            {
                m_sendSuccessed = value;
            }
        }


        public int SerialNumber
        {
            get
            {
                return m_serialNumber;
            }
            set
            {
                m_serialNumber = value;
            }
        }

        public Guid Guid
        {
            get
            {
                return m_guid;
            }
        }

        public NetChannel SourceNetChannel
        {
            get
            {
                return m_sourceNetChannel;
            }
        }

        public long SourceNetContextMark
        {
            get
            {
                return m_sourceNetContextMark;
            }
        }

        public NetChannel TargetNetChannel
        {
            get
            {
                return m_targetNetChannel;
            }
        }

        public long TargetNetContextMark
        {
            get
            {
                return m_targetNetContextMark;
            }
        }

        public DateTime GenerateTime
        {
            get
            {
                return m_generateTime;
            }
        }

        public DateTime LoadTestSocketRecvTime
        {
            get
            {
                return m_loadTestSocketRecvTime;
            }
        }

        public DateTime LoadTestLogicSendTime
        {
            get
            {
                return m_loadTestLogicSendTime;
            }
        }

        public void SetGuid(byte[] guidBytes)
        {
            // Guid(byte[]) throws ArgumentException unless the array holds exactly 16 bytes.
            m_guid = new Guid(guidBytes);
        }

        public void SetGenerateTime(DateTime dateTime)
        {
            m_generateTime = dateTime;
        }

        public void SetSource(NetChannel sourceNetChannel, long sourceNetContextMark)
        {
            // A source counts as set only when its mark differs from ConstantUtil.IntInvalid, so a
            // call that passes that value still allows a later SetSource.
            if (HasAppointSource)
            {
                throw new Exception("Already has appointed source. " + ToStringDetail());
            }

            m_sourceNetChannel = sourceNetChannel;
            m_sourceNetContextMark = sourceNetContextMark;
        }

        public void SetTarget(NetChannel targetNetChannel, long targetNetContextMark)
        {
            if (HasAppointTarget)
            {
                throw new Exception("Already has appointed target. " + ToStringDetail());
            }

            m_targetNetChannel = targetNetChannel;
            m_targetNetContextMark = targetNetContextMark;
        }

        public void SetLoadTestSocketRecvTime(DateTime dateTime)
        {
            m_loadTestSocketRecvTime = dateTime;
        }

        public void SetLoadTestLogicSendTime(DateTime dateTime)
        {
            m_loadTestLogicSendTime = dateTime;
        }

        public Boolean HasAppointSource
        {
            get
            {
                return !SourceNetContextMark.Equals(ConstantUtil.IntInvalid);
            }
        }

        public Boolean HasAppointTarget
        {
            get
            {
                return !TargetNetContextMark.Equals(ConstantUtil.IntInvalid);
            }
        }


        /// <summary>
        /// Fills the byte form only when it is missing and an object exists, and never re-encodes
        /// an existing buffer. If no serializer is registered for MessageId, getProbuffSerializer
        /// returns null and the serialize call throws NullReferenceException.
        /// </summary>
        public void SerializeToMessageContentBuff(ProbuffRegister probuffRegister)
        {
            if (MessageContentBuff == null && ProbuffObject != null)
            {
                IProbuffSerializer probuffSerializer = probuffRegister.getProbuffSerializer(MessageId);
                m_messageContentBuff = probuffSerializer.serialize(ProbuffObject);
            }
        }

        public void DeserializeFromMessageContentBuff(ProbuffRegister probuffRegister)
        {
            // Reading ProbuffObject first already tries the message's own register, so the
            // register passed here is used only when that one is absent or has no deserializer for
            // MessageId.
            if (ProbuffObject == null && MessageContentBuff != null)
            {
                IProbuffDeserializer probuffDeserializer = probuffRegister.getProbuffDeserializer(MessageId);
                m_probuffObject = probuffDeserializer.deserialize(MessageContentBuff);
            }
        }

        private String GetBaseInfo()
        {
            // Example output: [id][SN:3][guid][time][[channel:7] -> [DefaultToLocal]], where an
            // unset source shows as [UnAppoint].
            return "[" + MessageId + "]" + "[SN:" + SerialNumber + "]" + "[" + Guid + "]" +
                    "[" + GenerateTime + "]" + "[" + (HasAppointSource ? ("[" + SourceNetChannel + ":" + SourceNetContextMark + "]") : "[UnAppoint]") + " -> " +
                    (HasAppointTarget ?  ("[" + TargetNetChannel + ":" + TargetNetContextMark + "]") : "[DefaultToLocal]") + "]";
        }

        public override string ToString()
        {
            return GetBaseInfo();
        }

        public string ToStringDetail()
        {
            string s;
            // Tests the fields rather than ProbuffObject so that logging never triggers a decode;
            // this matters because the ProbuffObject getter itself calls ToStringDetail.
            if (m_probuffObject != null)
            {
                s = CommonUtil.GetObjectPropertyValueToString(ProbuffObject);
            }
            else if (m_messageContentBuff != null)
            {
                s = "[BYTES:" + m_messageContentBuff.Length + "]";
            }
            else
            {
                s = "[BYTES:NULL]";
            }

            return GetBaseInfo() + " "+ s;
        }
    }
}
