namespace NorreRio.Models
{
    /// <summary>
    /// The cloud form of a TrMaster row: the online posting fields plus the Melreria file and the
    /// row id, so the cloud can tell rows of different companies apart.
    /// </summary>
    public class TranMasterSyncDto : TranPostingOnlineDto
    {
        public string? DatabaseNameTrMaster { get; set; }
        public int TransactionID { get; set; }

        public TranMasterSyncDto(TranPostings row)
        {
            CompanyKey = row.CompanyKey;
            DivisionKey = row.DivisionKey;
            EmployeeKey = row.EmployeeKey;
            NUM = row.NUM;
            YEARZ = row.YEARZ;
            MONTHZ = row.MONTHZ;
            CODE = row.CODE;
            POSTING_AMOUNT = row.POSTING_AMOUNT;
            POSTING_RATE = row.POSTING_RATE;
            POSTING_BALANCE = row.POSTING_BALANCE;
            POSTING_INTEREST = row.POSTING_INTEREST;
            DEPARTMENT = row.DEPARTMENT;
            RECALC_NEEDED = row.RECALC_NEEDED;
            last_modified = row.TRAN_LAST_MODIFIED;
            DatabaseNameTrMaster = row.DatabaseNameTrMaster;
            TransactionID = row.TransactionID;
        }
    }
}
