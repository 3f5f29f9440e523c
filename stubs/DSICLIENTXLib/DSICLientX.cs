// Stands in for Mercury's DSIClientX COM control (the DSICLIENTXLib interop). No processor is reached: every
// transaction is declined unless a test sets DSICLientX.Approve; approved pre-auths, gift sales and voids then work
// on records and gift balances (GiftBalances, which tests load) held in memory.
using System.Collections.Generic;
using System.Xml.Linq;

namespace DSICLIENTXLib
{
    public class DSICLientX
    {
        public static bool Approve;
        public static readonly Dictionary<string, decimal> GiftBalances = new Dictionary<string, decimal>();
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
            string gift = (string)t.Element("TranInfo")?.Element("GiftCartAcct");
            decimal amount = (decimal?)t.Element("Amount")?.Element("Purchase") ?? 0;
            var tran = new XElement("TranResponse",
                new XElement("AcctNo", acct.Length > 4 ? new string('X', acct.Length - 4) + acct.Substring(acct.Length - 4) : acct),
                new XElement("TranCode", code), new XElement("InvoiceNo", invoice));
            string error = null;
            decimal balance = 0;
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
                else if (code == "VoidSale")
                {
                    if (gift != null && records.Remove(invoice))
                        balance = GiftBalances[gift] += amount;
                    else
                        error = "RECORD NOT FOUND";
                }
                else if (!GiftBalances.TryGetValue(acct, out balance))
                    error = "INVALID ACCOUNT";
                else if (code == "NoNSFSale" && balance < amount)
                    error = "INSUFFICIENT FUNDS";
                else if (code == "NoNSFSale")
                {
                    balance = GiftBalances[acct] -= amount;
                    records[invoice] = amount;
                    tran.Add(new XElement("AuthCode", (++lastRecord % 1000000).ToString("D6")));
                }
            }
            tran.Add(new XElement("Amount", new XElement("Purchase", amount), error == null && (string)t.Element("TranType") == "PrePaid" ? new XElement("Balance", balance) : null));
            return new XElement("RStream",
                new XElement("CmdResponse", new XElement("CmdStatus", error == null ? "Approved" : "Declined"), new XElement("TextResponse", error ?? "APPROVED")),
                tran).ToString();
        }
    }
}
