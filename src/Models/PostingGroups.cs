/*
 * Posting group row in which PostingGroupID and PostingGroupDesc stand where the online form has
 * code and desc, beside three nullable stamps.
 */
using System;

namespace NorreRio.Models
{
    public class PostingGroups
    {
        public int PostingGroupID { get; set; }
        public string PostingGroupDesc { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public DateTime? POSTING_GROUP_Last_Modified { get; set; }
        public DateTime? Online_POSTING_GROUP_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
