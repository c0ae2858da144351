// Stand-in for the data types of the tax administration's SDK TaxCollectData.Library,
// with only the members that ServiceAPI.Moadian sets or reads.
using System.Collections.Generic;
using TaxCollectData.Library.Enums;

namespace TaxCollectData.Library.Dto.Config
{
    public class Pkcs8SignatoryConfig
    {
        public Pkcs8SignatoryConfig(string privateKeyPath)
        {
            PrivateKeyPath = privateKeyPath;
        }

        public string PrivateKeyPath { get; }
    }
}

namespace TaxCollectData.Library.Dto.Properties
{
    public class NormalProperties
    {
        public NormalProperties(ClientType clientType, string version)
        {
            ClientType = clientType;
            Version = version;
        }

        public ClientType ClientType { get; }
        public string Version { get; }
    }
}

namespace TaxCollectData.Library.Enums
{
    public enum ClientType
    {
        WareHouse
    }
}

namespace TaxCollectData.Library.Dto.Transfer
{
    public class UidAndFiscalId
    {
        public UidAndFiscalId(string uid, string fiscalId)
        {
            Uid = uid;
            FiscalId = fiscalId;
        }

        public string Uid { get; }
        public string FiscalId { get; }
    }

    public class ServerInformation
    {
        public long ServerTime { get; set; }
    }

    public class SendInvoicesResponse
    {
        public SendInvoicesBody Body { get; set; }
    }

    public class SendInvoicesBody
    {
        public List<SentInvoiceResult> Result { get; set; }
    }

    public class SentInvoiceResult
    {
        public string Uid { get; set; }
        public string ReferenceNumber { get; set; }
    }

    public class InquiryResult
    {
        public string Status { get; set; }
        public string Data { get; set; }
    }
}

namespace TaxCollectData.Library.Dto.Content
{
    public class InvoiceDto
    {
        public InvoiceHeaderDto Header { get; set; }
        public List<InvoiceBodyDto> Body { get; set; }
        public List<PaymentDto> Payments { get; set; }
    }

    public class InvoiceHeaderDto
    {
        public int Inty { get; set; }
        public int Inp { get; set; }
        public string Inno { get; set; }
        public int Ins { get; set; }
        public string Tins { get; set; }
        public decimal Tprdis { get; set; }
        public decimal Tdis { get; set; }
        public decimal Tvam { get; set; }
        public decimal Todam { get; set; }
        public decimal Tbill { get; set; }
        public int Setm { get; set; }
        public decimal Cap { get; set; }
        public decimal Insp { get; set; }
        public decimal Tvop { get; set; }
        public decimal Tax17 { get; set; }
        public long Indatim { get; set; }
        public long Indati2m { get; set; }
        public string Taxid { get; set; }
        public int Tob { get; set; }
        public string Tinb { get; set; }
        public string Bbc { get; set; }
        public string Bid { get; set; }
        public string Billid { get; set; }
        public int Cdcd { get; set; }
        public string Cdcn { get; set; }
        public string Irtaxid { get; set; }
        public string Scln { get; set; }
        public decimal Tadis { get; set; }
        public int Tocv { get; set; }
        public decimal Tonw { get; set; }
        public decimal Torv { get; set; }
        public int Ft { get; set; }
    }

    public class InvoiceBodyDto
    {
        public string Sstid { get; set; }
        public string Sstt { get; set; }
        public string Mu { get; set; }
        public decimal Am { get; set; }
        public decimal Fee { get; set; }
        public decimal Prdis { get; set; }
        public decimal? Dis { get; set; }
        public decimal? Adis { get; set; }
        public decimal Vra { get; set; }
        public decimal? Vam { get; set; }
        public decimal? Tsstam { get; set; }
        public decimal Bros { get; set; }
        public decimal Cfee { get; set; }
        public decimal Consfee { get; set; }
        public decimal Cop { get; set; }
        public decimal Exr { get; set; }
        public decimal Nw { get; set; }
        public decimal Odam { get; set; }
        public decimal Odr { get; set; }
        public string Odt { get; set; }
        public decimal Olam { get; set; }
        public decimal Olr { get; set; }
        public string Olt { get; set; }
        public decimal Sscv { get; set; }
        public decimal Ssrv { get; set; }
        public decimal Tcpbs { get; set; }
        public decimal Vop { get; set; }
    }

    public class PaymentDto
    {
        public string Iinn { get; set; }
        public string Acn { get; set; }
        public string Trmn { get; set; }
        public string Trn { get; set; }
        public int Pmt { get; set; }
        public long Pv { get; set; }
        public long Pdt { get; set; }
    }
}
