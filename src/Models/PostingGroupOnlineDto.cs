/*
 * One posting group in the online shape; its last_modified cannot be null and defaults to
 * DateTime.MinValue.
 */
using System;

namespace NorreRio.Models
{
    public class PostingGroupOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string desc { get; set; }
        public DateTime last_modified { get; set; }
    }
}
