using System;

namespace NorreRio.Models
{
    /// <summary>
    /// A benefit posting deleted online, as logged in the desktop database before the local row
    /// is removed.
    /// </summary>
    public class BenefitPostingDel_AccessDto
    {
        public string CompanyKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public DateTime? Deleted_At { get; set; }
        public bool bp_deletion_processed { get; set; }
    }

    /// <summary>
    /// The tran posting equivalent of BenefitPostingDel_AccessDto.
    /// </summary>
    public class TranPostingDel_AccessDto
    {
        public string CompanyKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public DateTime? Deleted_At { get; set; }
        public bool tp_deletion_processed { get; set; }
    }
}
