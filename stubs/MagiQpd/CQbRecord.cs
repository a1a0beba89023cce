// Stand-in for the QPD product database library (Qbase): one record, as the database keeps it and
// as copyRecTo hands it over.
using System;
using System.Collections.Generic;

namespace Qbase
{
    [Serializable]
    public class CQbRecord
    {
        internal uint ClassId;
        internal string Id;
        internal Dictionary<short, object> Fields = new Dictionary<short, object>();
        internal byte[] Attachment;

        public void reset()
        {
            ClassId = 0;
            Id = null;
            Fields.Clear();
            Attachment = null;
        }

        internal CQbRecord Copy(bool withAttachment)
        {
            return new CQbRecord
            {
                ClassId = ClassId,
                Id = Id,
                Fields = new Dictionary<short, object>(Fields),
                Attachment = withAttachment ? Attachment : null
            };
        }
    }
}
