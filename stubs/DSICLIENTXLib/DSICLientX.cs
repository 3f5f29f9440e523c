// Stands in for Mercury's DSIClientX COM control (the DSICLIENTXLib interop). No processor is reached: every
// transaction is declined unless a test sets DSICLientX.Approve; approved credit pre-auths and their voids then work
// on records held in memory. It holds no gift cards, so gift transactions are declined.
using System.Collections.Generic;
using System.Xml.Linq;

namespace DSICLIENTXLib
{
    public class DSICLientX
    {
        public static bool Approve;
        private static readonly Dictionary<string, decimal> records = new Dictionary<string, decimal>();
        private static long lastRecord;

        /// <summary>
        /// Takes a TStream request and returns the RStream reply: CmdStatus "Approved" or
        /// "Declined", with the request's invoice, code and amounts echoed in TranResponse.
        /// </summary>
        public string ProcessTransaction(string xmlCommand, int processControl, string clientServerPassword, string userTraceData)
        {
            var t = XElement.Parse(xmlCommand.TrimStart('\uFEFF')).Element("Transaction");
            string code = (string)t.Element("TranCode"), acct = (string)t.Element("Account")?.Element("AcctNo") ?? "";
            string recordNo = (string)t.Element("RecordNo"), invoice = (string)t.Element("InvoiceNo") ?? "";
            decimal amount = (decimal?)t.Element("Amount")?.Element("Purchase") ?? 0;
            var tran = new XElement("TranResponse",
                new XElement("AcctNo", acct.Length > 4 ? new string('X', acct.Length - 4) + acct.Substring(acct.Length - 4) : acct),
                new XElement("TranCode", code), new XElement("InvoiceNo", invoice));
            string error = null;
            lock (records)
            {
                if (!Approve)
                    error = "DECLINE";
                else if (code == "PreAuth")
                {
                    recordNo = "R" + ++lastRecord;
                    records[recordNo] = amount;
                    var avs = t.Element("AVS");
                    tran.Add(new XElement("RecordNo", recordNo), new XElement("AuthCode", (lastRecord % 1000000).ToString("D6")),
                        new XElement("AcqRefData", "K" + lastRecord), new XElement("ProcessData", "|" + lastRecord),
                        new XElement("CVVResult", t.Element("CVVData") == null ? "" : "M"),
                        avs == null ? null : new XElement("AVSResult", avs.Element("Address") == null ? "Z" : "Y"),
                        new XElement("CardType", acct.StartsWith("3") ? "AMEX" : acct.StartsWith("5") ? "M/C" : acct.StartsWith("6") ? "DCVR" : "VISA"));
                }
                else if (code == "VoidSaleByRecordNo")
                    error = records.Remove(recordNo ?? "") ? null : "RECORD NOT FOUND";
                else
                    error = "INVALID ACCOUNT";
            }
            tran.Add(new XElement("Amount", new XElement("Purchase", amount)));
            return new XElement("RStream",
                new XElement("CmdResponse", new XElement("CmdStatus", error == null ? "Approved" : "Declined"), new XElement("TextResponse", error ?? "APPROVED")),
                tran).ToString();
        }
    }
}
