/*
 * Pushes sales invoices and sales-return documents to the tax service through TaxApiService, then
 * tracks their status there. Each endpoint first reads settings 367, 368 and 369 from
 * overal_setting to get HafezeYekta, ShenaseMeli and the private key file path. It then calls
 * Init, GetServerInformation and RequestTokenAsync on the shared TaxApiService.Instance before any
 * send or inquiry. The send endpoints read invoice rows through ToolBox.RunTask, build header,
 * line and payment DTOs, send them, wait, inquire by reference number and write the outcome into
 * sailfact, SM_Details and UserActivities as SQL scripts. The check endpoints re-inquire a stored
 * reference and update or deactivate those rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ServiceAPI.Moadian.Helpers;
using ServiceAPI.Moadian.Helpers.DTO;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Dto.Transfer;
using TaxCollectData.Library.Enums;

namespace ServiceAPI.Moadian.Controllers
{

    /// <summary>
    /// Holds no fields, so all state between calls lives in the database and in
    /// TaxApiService.Instance, which every action initialises again before use; each action answers
    /// with a one-entry dictionary keyed by success, its value the message for the user.
    /// </summary>
    [Route("api/[controller]")]
    public class SendInvoiceToSMController : Controller
    {
        /// <summary>
        /// Sends one invoice, found by Shfacfo, in the form chosen by StatusFactor and records the
        /// outcome. Settings load before the try because the key path they supply is also the
        /// folder the catch logs to. Guards on the stored row run before Init, and the handshake
        /// runs before SendInvoicesAsync.
        /// </summary>
        [HttpPost("SendInvoiceToSM")]
        public async Task<Dictionary<bool, string>> SendInvoiceToSM([FromBody] InvoiceDTO invoiceDTO)
        {
            // Gets exactly one entry on each return path: key true with an empty message on
            // accepted sends, key false with a message otherwise.
            Dictionary<bool, string> result = new Dictionary<bool, string>();
            // These ids start empty and are declared outside the try so the catch block can store
            // whatever was obtained before an exception; any not yet reached are written as empty
            // strings.
            string StrTaxID = string.Empty;
            string ReferenceNumber = string.Empty;
            string NewTaxID = string.Empty;
            string Uid = string.Empty;
            string PrivateKeyFilePath = string.Empty;

            // Settings 367, 368 and 369 supply, in that order, HafezeYekta, ShenaseMeli and the
            // private key file path (see the else branch below); the other endpoints repeat the
            // same query and checks.
            var GetSettingSM = "select \r\n  id\r\n, dis\r\n, [value]\r\nfrom overal_setting where id in (367,368,369)";
            var OveralSetting = await ToolBox.RunTask<overal_setting>(GetSettingSM);

            // No setting rows at all ends the request before any tax API call is made.
            if (OveralSetting == null || OveralSetting.Count == 0)
            {
                result.Add(false, "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان");
                return result;
            }

            // A setting whose value is 0 fails the request. The chain below appends the reason for
            // only the first bad setting, in the order 367, 368, 369; a dis that is empty or equal
            // to the fixed default literal also counts as missing. Example: 367 valid and 368 with
            // value 0 yields the base message plus the 368 suffix only.
            if (OveralSetting.Any(a => a.value == 0))
            {
                string Message = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";

                if (OveralSetting.First(f => f.id == 367).value == 0 || OveralSetting.First(f => f.id == 367).dis == "" || OveralSetting.First(f => f.id == 367).dis == "A12B34")
                {
                    Message += "\n\rشناسه حافظه يكتا مالياتي وارد نشده ";
                }
                else if (OveralSetting.First(f => f.id == 368).value == 0 || OveralSetting.First(f => f.id == 368).dis == "" || OveralSetting.First(f => f.id == 368).dis == "12345678910")
                {
                    Message += "\n\rشناسه ملي وارد نشده";
                }
                else if (OveralSetting.First(f => f.id == 369).value == 0 || OveralSetting.First(f => f.id == 369).dis == "" || OveralSetting.First(f => f.id == 369).dis == "privatekey.txt")
                {
                    Message += "\n\rآدرس فايل كليد خصوصي سامانه وارد نشده";
                }

                result.Add(false, Message);
                return result;
            }
            else
            {
                // Values sent by the client are overwritten here, so the request body never
                // chooses the HafezeYekta or ShenaseMeli used for signing and for Tins.
                invoiceDTO.HafezeYekta = OveralSetting.First(f => f.id == 367).dis;

                invoiceDTO.ShenaseMeli = OveralSetting.First(f => f.id == 368).dis;

                // The key path also serves as the log location for SaveErrorToFile, through every
                // later step of this request.
                PrivateKeyFilePath = OveralSetting.First(f => f.id == 369).dis;
            }

            // From here on, an exception lands in the catch block, which still records the attempt
            // in sailfact, SM_Details and UserActivities.
            try
            {
                string UrlApi = "https://tp.tax.gov.ir/req/api";
                // Used for Init, both tax id generations and the re-Init before the inquiry.
                var HafezeYektaFactor = invoiceDTO.HafezeYekta;

                // Reads the newest revision of the invoice header (top 1 by rdf__ descending for
                // the Shfacfo) joined with its customer. The isnull defaults make the submission
                // and customer fields '' rather than null, which the empty-string comparisons
                // below rely on.
                var GetSailFactService = $@"select top 1
s.[rdf__]
, s.[shfacfo]
, s.[date]
, s.[shmo]
, s.[barbari]
, s.[description]
, s.[vis_rdf]
, s.[sumlineall]
, s.[all]
, s.[tafif]
, s.[SumTafifAghlam]
, s.[done_date]
, s.[panevis]
, s.[ismodify]
, s.[active]
, s.[modpar]
, s.[rdf_tahbarg]
, s.[nah_par]
, s.[nah_d_text]
, s.[man_gh]
, s.[t_date]
, s.[tasvieh]
, s.[driver_name]
, s.[rdf_driver]
, s.[mamorp_name]
, s.[rdf_mamorp]
, s.[bamandeh]
, s.[sh_taraz_kh]
, s.[time_]
, s.[shpish]
, s.[ba_tarikh]
, s.[chap_f]
, s.[chap_h]
, s.[tax]
, s.[moname]
, s.[nahve_namayesh_daryaft]
, s.[vazn]
, s.[sysid]
, s.[avarez]
, s.[Status]
, s.[TaeedDate]
, s.[TaeedUser]
, s.[sumlineall_fel]
, s.[all_fel]
, s.[SumTafifAghlam_fel]
, s.[tax_fel]
, s.[avarez_fel]
, s.[userid]
, s.[taffif_fel]
, s.[MabDaryaftFactor]
, s.[tdf]
, s.[ShSanadFerestande]
, s.[ExternalCosts]
, s.[HajmiOverall]
, s.[ChapWithTasvieh]
, s.[ChapWhitMande]
, s.[IsNasei]
, s.[AllocatedPurchase]
, s.[FactorType]
, s.[TafifHajmiDastiForoshgahi]
, s.[TafifHajmiCusGroupForoshgahi]
, s.[CountPrint]
, s.[Official]
, s.[CountPrintHavale]
, s.[TaxID]
, s.[ReferenceID]
, isnull(s.[StatusOfSendingTaxes],'') as 'StatusOfSendingTaxes'
, isnull(s.[TaxSubmissionDate],'') as 'TaxSubmissionDate'
, isnull(s.[TaxSubmissionTime],'') as 'TaxSubmissionTime'
, s.[ReferenceNo]
, s.[RandomNumber_10digit]
, isnull(c.c_mel,'')  as 'CodeMeli'
, isnull(c.Shenaseh_Egh,'') as 'ShenaseEghtesadi'
, isnull(c.PersonalityType,1) as 'PersonalityType'
, isnull(c.ShenaseHoviati,1) as 'ShenaseHoviati'
, isnull(s.CodeShobeForoshande,'') as 'CodeShobeForoshande'
, isnull(c.KindSM,0) as 'KindSM'
from sailfact s
inner join CUSTOMERS c on s.shmo = c.SHMO
where s.shfacfo = {invoiceDTO.Shfacfo} order by s.rdf__ desc";

                // FirstOrDefault yields null when no header row matches; the member access further
                // down then throws and the outer catch records the attempt.
                SailFactService Shfac = (await ToolBox.RunTask<SailFactService>(GetSailFactService)).FirstOrDefault();

                // Reads the lines of that same newest revision (@Rdf_ is the max rdf__), skipping
                // lines whose two quantities sum to zero, in RDF order so the final row has the
                // largest RDF. Vazn is (vahwe / mohvah) times (tedvah_fel × mohvah + tedjoz_fel);
                // Gain is always 0.
                var GetSailFactSubsService = $@"declare @Rdf_ int = (select MAX(s.rdf__) from sailfact s where s.shfacfo = {invoiceDTO.Shfacfo})
select
sub.[rdf__]
, sub.[shfacfo]
, sub.[SHKA]
, sub.[rdf_anbar]
, sub.[TEDVAH]
, sub.[TEDJOZ]
, sub.[VAHPRICE]
, sub.[JOZPRICE]
, sub.[BASTEBANDI]
, sub.[TEDBASTEBANDI]
, sub.[LINESUM]
, sub.[PERTAFIF]
, sub.[TafifAghlam]
, sub.[RDF]
, sub.[PERVIS]
, sub.[litakhma]
, sub.[active]
, sub.[naka]
, sub.[ptax]
, sub.[tax]
, sub.[avarez]
, sub.[pavarez]
, sub.[tedjoz_fel]
, sub.[tedvah_fel]
, sub.[tedbastebandi_fel]
, sub.[linesum_fel]
, sub.[litakhma_fel]
, sub.[tax_fel]
, sub.[avarez_fel]
, sub.[Gift]
, sub.[TafifLine]
, sub.[PerPromotion]
, sub.[PromotionValue]
, sub.[TafifLineFel]
, sub.[ScalerID]
, sub.[GoodsTarazID]
, sub.[Boundel]
, sub.[MustBoundel]
, isnull(i.KalaID,'') as 'Coka'
, i.naka as 'Naka'
, i.mohvah as 'Mohvah'
, 0 as 'Gain'
,((i.vahwe/i.mohvah)*(sub.tedvah_fel*i.mohvah + sub.tedjoz_fel)) as 'Vazn'
from subsailfact sub
inner join inventory i on sub.SHKA = i.shka
where sub.shfacfo = {invoiceDTO.Shfacfo} and sub.rdf__ = @Rdf_ and ((sub.[tedvah_fel] + sub.[tedjoz_fel]) > 0)
order by sub.RDF
";

                // An empty list still produces a header; the body loop then adds nothing and Tocv
                // is 0.
                List<SubSailFactService> SubSailFacts = await ToolBox.RunTask<SubSailFactService>(GetSailFactSubsService);

                // A New send is refused when the row already holds a real TaxID (not null, empty,
                // '--' or a single character). Modified, Replaced and other statuses pass because
                // they reference that existing id.
                if (Shfac.TaxID != null && Shfac.TaxID != string.Empty && Shfac.TaxID != "--" && Shfac.TaxID.Trim().Length > 1 && invoiceDTO.StatusFactor == (int)StatusFactor.New)
                {
                    result.Add(false, "اين فاكتور قبلا به سامانه موديان ارسال شده است");
                    return result;
                }

                // After an earlier attempt left a submission date and time, a new send is blocked
                // for 300 minutes. ParseShamsiDateTime returns now minus 301 minutes on input it
                // cannot parse, so a malformed stamp does not block.
                if (Shfac.TaxSubmissionDate != string.Empty && Shfac.TaxSubmissionTime != string.Empty)
                {
                    // Subtracting a DateTime from DateTime.Now gives a TimeSpan; TotalMinutes is
                    // fractional, so 299.9 minutes still blocks.
                    var TimeAfterSend = DateTime.Now - ParseShamsiDateTime(Shfac.TaxSubmissionDate + " " + Shfac.TaxSubmissionTime);
                    if (TimeAfterSend.TotalMinutes < 300)
                    {
                        result.Add(false, "ارسال فاكتور به سامانه با خطا مواجه شده است لطفا ساعاتي ديگر تلاش كنيد");
                        return result;
                    }
                }

                // The invoice's Shamsi date and 12-hour time are converted twice: to Unix
                // milliseconds for the DTO time fields and payments, and to a DateTime for tax id
                // generation. Both log and rethrow on malformed input.
                var FactorDateTime = ReturnDateTime(Shfac.date, Shfac.time_, PrivateKeyFilePath);
                var FactorGregorianDateTime = ReturnDateTimeFactor(Shfac.date, Shfac.time_, PrivateKeyFilePath);

                // Configures the shared service with the taxpayer memory, a PKCS#8 key file signer
                // and the warehouse client type; it has to run before any TaxApis or
                // TaxIdGenerator call below.
                TaxApiService.Instance.Init(HafezeYektaFactor, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

                // Failures of the server information and token calls are only logged; the flow
                // continues to build and send the invoice.
                try
                {
                    TaxApiService.Instance.TaxApis.GetServerInformation();
                }
                catch (Exception ex)
                {
                    SaveErrorToFile("GetServerInformation " + ex.Message, PrivateKeyFilePath);
                }

                try
                {
                    await TaxApiService.Instance.TaxApis.RequestTokenAsync();
                }
                catch (Exception ex)
                {
                    SaveErrorToFile("RequestTokenAsync " + ex.Message, PrivateKeyFilePath);
                }

                // One clock reading feeds NewTaxID, Indati2m, the Indatim of Modified and Replaced
                // sends, and SendDateAndTimeOnSM, so these agree with each other.
                var CurrentDate = DateTime.Now;
                var dtoffsetNow = new DateTimeOffset(CurrentDate);
                // CurrentDate has local kind, so the offset conversion yields the true Unix time
                // in milliseconds.
                var UnixMillisecondsNow = dtoffsetNow.ToUnixTimeMilliseconds();
                Random random = new Random();
                // A RandomSerialNumber of 0 draws a fresh nine-digit serial from [100000000,
                // 999999999); any other number is reused, so a resend produces the same Inno and
                // ids. long.Parse throws on an empty or non-numeric value, which ends in the outer
                // catch.
                long randomValue = long.Parse(invoiceDTO.RandomSerialNumber) == 0 ? random.Next(100000000, 999999999) : long.Parse(invoiceDTO.RandomSerialNumber);
                // StrTaxID keeps the id already on the invoice, or, when that is '' or '--', is
                // generated from the serial times ten and the invoice date. Example: randomValue
                // 123456789 gives serial 1234567890, the same digits as Inno below.
                StrTaxID = invoiceDTO.TaxID == string.Empty || invoiceDTO.TaxID == "--" ? TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(HafezeYektaFactor, randomValue * 10, FactorGregorianDateTime) : invoiceDTO.TaxID;
                // NewTaxID uses the same serial but the current time. Modified and Replaced sends
                // carry it as their own Taxid, while StrTaxID goes into Irtaxid as the invoice
                // they refer to.
                NewTaxID = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(HafezeYektaFactor, randomValue * 10, CurrentDate);

                if (invoiceDTO.TaxID != string.Empty && invoiceDTO.TaxID == "--" && invoiceDTO.StatusFactor == (int)StatusFactor.Delete)
                {
                    await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(new List<string>() { invoiceDTO.TaxID });
                }

                decimal FactorTotal = (Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()) - Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault())) + Math.Truncate(Shfac.tax_fel.GetValueOrDefault()) + Math.Truncate(Shfac.avarez_fel.GetValueOrDefault());

                // Inty is the customer's KindSM when set, else 2 for a CodeMeli longer than five
                // characters with no ShenaseEghtesadi, else 1. Setm is 2 only for Nasieh without
                // Naghd; Cap is 0 for NaghdAndPOs or Nasieh-only and the total otherwise. Modified
                // and Replaced take the current time and NewTaxID; all other statuses take the
                // invoice time and StrTaxID. Tinb and Bbc fall back to a fixed literal and null
                // when the customer field is empty or '--'. Irtaxid is StrTaxID right-padded with
                // '0' to 22 characters.
                var InvoiceHeaderDto = new InvoiceHeaderDto()
                {
                    Inty = Shfac.KindSM == 0 ? ((Shfac.CodeMeli != null && Shfac.CodeMeli.Length > 5 && (Shfac.ShenaseEghtesadi == null || Shfac.ShenaseEghtesadi == string.Empty || Shfac.ShenaseEghtesadi == "--")) ? 2 : 1) : Shfac.KindSM,
                    Inp = 1,
                    Inno = $"{randomValue}0",
                    Ins = invoiceDTO.StatusFactor,
                    Tins = invoiceDTO.ShenaseMeli,
                    Tprdis = Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()),
                    Tdis = Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault()),
                    Tvam = Math.Truncate(Shfac.tax_fel.GetValueOrDefault()) + Math.Truncate(Shfac.avarez_fel.GetValueOrDefault()),
                    Todam = 0,
                    Tbill = FactorTotal,
                    Setm = invoiceDTO.Naghd ? 1 : invoiceDTO.Nasieh ? 2 : 1,
                    Cap = invoiceDTO.NaghdAndPOs ? 0 : (invoiceDTO.Naghd ? FactorTotal : (invoiceDTO.Nasieh ? 0 : FactorTotal)),
                    Insp = invoiceDTO.Nasieh ? FactorTotal : 0,
                    Tvop = 0,
                    Tax17 = 0,
                    Indatim = (invoiceDTO.StatusFactor == (int)StatusFactor.New ? FactorDateTime : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? UnixMillisecondsNow : FactorDateTime)),
                    Indati2m = UnixMillisecondsNow,
                    Taxid = invoiceDTO.StatusFactor == (int)StatusFactor.New ? StrTaxID : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? NewTaxID : StrTaxID),
                    Tob = Shfac.PersonalityType,
                    Tinb = (Shfac.ShenaseEghtesadi == null || Shfac.ShenaseEghtesadi == string.Empty || Shfac.ShenaseEghtesadi == "--") ? "12345678912345" : Shfac.ShenaseEghtesadi,
                    Bbc = (Shfac.CodeShobeForoshande == string.Empty || Shfac.CodeShobeForoshande == "--") ? null : Shfac.CodeShobeForoshande,
                    Bid = (Shfac.PersonalityType == (int)PersonalityType.Natural && (Shfac.CodeMeli == null || Shfac.CodeMeli == string.Empty || Shfac.CodeMeli == "--")) ? null : (Shfac.CodeMeli != null && Shfac.CodeMeli != string.Empty && Shfac.CodeMeli != "--" ? Shfac.CodeMeli : Shfac.ShenaseHoviati),
                    Billid = "",
                    Cdcd = 10000,
                    Cdcn = "",
                    Irtaxid = StrTaxID.PadRight(22, '0'),
                    Scln = "",
                    Tadis = Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()) - Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault()),
                    Tocv = SubSailFacts.Count,
                    Tonw = (Math.Truncate(SubSailFacts.Sum(item => item.Vazn)) == 0 ? 1 : Math.Truncate(SubSailFacts.Sum(item => item.Vazn))),
                    Torv = Math.Truncate(SubSailFacts.Sum(item => item.JOZPRICE)),
                    Ft = 1
                };

                // Lines are built in RDF order. Ordinary lines carry their own truncated discount,
                // net, tax and total. The line with the largest RDF instead takes each header
                // total minus the sum already placed on earlier lines, so truncation on earlier
                // lines does not make the line sums differ from Tdis, Tadis, Tvam and Tbill.
                var BodyDto = new List<InvoiceBodyDto>();
                // Set once the max-RDF line is reached and never reset; with rows sorted by RDF,
                // that line is the final iteration.
                bool isLastItem = false;

                foreach (var item in SubSailFacts)
                {
                    // The running sums stay 0 for ordinary lines and are only filled when the last
                    // line is reached.
                    decimal sumDiscountAmount = 0;
                    decimal sumAdisAmount = 0;
                    decimal sumtax = 0;
                    decimal sumPrice = 0;

                    // Example: header Tdis 100 and two earlier lines with Dis 33 each give the
                    // last line Dis 100 - 66 = 34; Adis, Vam and Tsstam are balanced the same way.
                    if (item.RDF == SubSailFacts.Max(a => a.RDF))
                    {
                        isLastItem = true;
                        sumDiscountAmount = BodyDto.Sum(a => a.Dis.GetValueOrDefault());
                        sumAdisAmount = BodyDto.Sum(a => a.Adis.GetValueOrDefault());
                        sumtax = BodyDto.Sum(a => a.Vam.GetValueOrDefault());
                        sumPrice = BodyDto.Sum(a => a.Tsstam.GetValueOrDefault());
                    }

                    // Quantity as tedvah_fel times Mohvah plus tedjoz_fel, for example 2 × 12 + 3
                    // = 27; Prdis, Adis, Tsstam and Ssrv below are derived from it and JOZPRICE.
                    decimal Amount = (item.tedvah_fel.GetValueOrDefault() * item.Mohvah) + item.tedjoz_fel.GetValueOrDefault();

                    // Mu is picked only by whether Mohvah is 1. Vra adds the truncated ptax and
                    // pavarez. Nw falls back to 1 when the truncated Vazn is 0, just as Tonw does
                    // in the header.
                    BodyDto.Add(new InvoiceBodyDto
                    {
                        Sstid = item.Coka
                        ,
                        Sstt = item.naka
                        ,
                        Mu = item.Mohvah == 1 ? "164" : "1627"
                        ,
                        Am = Amount
                        ,
                        Fee = item.JOZPRICE
                        ,
                        Prdis = Math.Truncate(Amount * item.JOZPRICE),
                        Dis = !isLastItem ? Math.Truncate(item.litakhma_fel.GetValueOrDefault()) : (InvoiceHeaderDto.Tdis - sumDiscountAmount),
                        Adis = !isLastItem ? Math.Truncate(Amount * item.JOZPRICE) - Math.Truncate(item.litakhma_fel.GetValueOrDefault()) : InvoiceHeaderDto.Tadis - sumAdisAmount,
                        Vra = Math.Truncate(item.ptax.GetValueOrDefault()) + Math.Truncate(item.pavarez.GetValueOrDefault()),
                        Vam = !isLastItem ? Math.Truncate(item.tax_fel.GetValueOrDefault() + item.avarez_fel.GetValueOrDefault()) : (InvoiceHeaderDto.Tvam - sumtax),
                        Tsstam = !isLastItem ? (Math.Truncate(Amount * item.JOZPRICE) - Math.Truncate(item.litakhma_fel.GetValueOrDefault()) + Math.Truncate(item.tax_fel.GetValueOrDefault()) + Math.Truncate(item.avarez_fel.GetValueOrDefault())) : (InvoiceHeaderDto.Tbill - sumPrice),
                        Bros = 0,
                        Cfee = 1,
                        Consfee = 0,
                        Cop = 0,
                        Exr = 1,
                        Nw = Math.Truncate(item.Vazn) == 0 ? 1 : Math.Truncate(item.Vazn),
                        Odam = 0,
                        Odr = 0
                        ,
                        Odt = "",
                        Olam = 0,
                        Olr = 0
                        ,
                        Olt = "",
                        Sscv = 1,
                        Ssrv = Math.Truncate(item.JOZPRICE),
                        Tcpbs = 0,
                        Vop = 0
                    });
                }

                // A NaghdAndPOs sale adds one type-4 entry per POS row with its switch, acceptor
                // and terminal ids. A Naghd sale adds one type-1 entry for the full total. All
                // payments are dated at the invoice time.
                List<PaymentDto> PaymentDtos = new List<PaymentDto>();
                if (invoiceDTO.NaghdAndPOs)
                {
                    // Joins the invoice's active receipts (p = 0 on both sides) to their POS
                    // details and to the switch identifiers in SM_Pos.
                    var GetPosDetails = $@"
select
p.SM_Pos_ID as 'SM_Pos_ID'
,p.PosBankRdf as 'BankID'
,s.SwitchID as 'SwitchID'
,s.PazirandeID as 'PazirandeID'
,s.PayaneID as 'PayaneID'
,p.MabPos as 'MabPos'
,p.ShPeigiri as 'ShPeigiri'
from dar d
inner join PosDetails p on d.ghno = p.ghno and d.Rdf_ = p.Rdf_ and d.p = p.p
inner join SM_Pos s on p.SM_Pos_ID = s.SM_Pos_ID
where d.Active = 1 and d.p = 0 and p.p = 0 and d.shfac = {invoiceDTO.Shfacfo}
";
                    List<PosDetailsService> PosDetails = await ToolBox.RunTask<PosDetailsService>(GetPosDetails);
                    // With no matching rows, no POS payment is added and Payments may be empty.
                    foreach (var pos in PosDetails)
                    {
                        // The (long) cast on MabPos drops any fraction of the amount.
                        PaymentDtos.Add(new PaymentDto()
                        {
                            Iinn = pos.SwitchID,
                            Acn = pos.PazirandeID,
                            Trmn = pos.PayaneID,
                            Trn = pos.ShPeigiri,
                            Pmt = 4,
                            Pv = (long)pos.MabPos,
                            Pdt = FactorDateTime
                        });
                    }
                }

                if (invoiceDTO.Naghd)
                {
                    PaymentDtos.Add(new PaymentDto()
                    {
                        Pmt = 1,
                        Pv = (long)FactorTotal,
                        Pdt = FactorDateTime
                    });
                }

                // A single invoice per send, so the response is read with First below.
                List<InvoiceDto> invoiceDtos = new List<InvoiceDto>()
                {
                    new InvoiceDto()
                    {
                        Body = BodyDto
                        ,
                        Header = InvoiceHeaderDto
                        ,
                        Payments = PaymentDtos
                    }
                };

                // The fixed ten-second wait comes between the send and the inquiry by reference
                // number.
                var PostApi = await TaxApiService.Instance.TaxApis.SendInvoicesAsync(invoiceDtos, null);
                await Task.Delay(10000);

                // ReferenceNumber is assigned before anything else can throw, so the catch block
                // can store it with the error record.
                var Res = PostApi.Body.Result.First();
                ReferenceNumber = Res.ReferenceNumber;

                // Init, server information and token run again before the inquiry, this time
                // without their own catch, so failures here reach the outer catch.
                TaxApiService.Instance.Init(HafezeYektaFactor, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

                await TaxApiService.Instance.TaxApis.GetServerInformationAsync();

                await TaxApiService.Instance.TaxApis.RequestTokenAsync();

                var InquiryRes = await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(new List<string>() { ReferenceNumber });

                // Reading Uid in its own guard leaves it empty on failure instead of aborting the
                // bookkeeping that follows.
                try
                {
                    Uid = Res.Uid;
                }
                catch { }

                // Naghd gives 1, Nasieh 2, NaghdAndPOs 3, none of them 1; Naghd wins when several
                // flags are set.
                int KindTasvieh = invoiceDTO.Naghd ? 1 : (invoiceDTO.Nasieh ? 2 : (invoiceDTO.NaghdAndPOs ? 3 : 1));
                // New and Modified map to their own activity ids and labels; every other status
                // maps to 1200 and '--'.
                int ActionID = invoiceDTO.StatusFactor == (int)StatusFactor.New ? 355 : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? 356 : 1200);
                string ActionName = invoiceDTO.StatusFactor == (int)StatusFactor.New ? "ايجاد" : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? "ويرايش" : "--");
                // The id written to the activity log and SM_Details: StrTaxID for New, NewTaxID
                // otherwise.
                string TaxIDForSM = invoiceDTO.StatusFactor == (int)StatusFactor.New ? StrTaxID : NewTaxID;

                // Only an exact, case-sensitive SUCCESS counts as accepted; the pending states
                // below are compared after trimming and case folding.
                if (InquiryRes.First().Status == "SUCCESS")
                {
                    result.Add(true, string.Empty);

                    string ScriptSM = string.Empty;
                    // For an accepted Replaced invoice, the sailfact row goes back to status 0
                    // with all tax fields null. That lets the New guard above pass on a later
                    // send. The SM_Details row gets KindSM Replaced and the activity uses id 358.
                    if (invoiceDTO.StatusFactor == (int)StatusFactor.Replaced)
                    {
                        // The Comment field joins the tax id, reference, referenced tax id, uid
                        // and outcome with '##' separators; the other scripts in this class use
                        // the same layout.
                        ScriptSM += $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, 358
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, 'ابطال فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {NewTaxID} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} ## uid : {Uid} Status : SUCCESS'
, '{invoiceDTO.StatusFactor}')
";
                        ScriptSM += $@"declare @Shfac int = {invoiceDTO.Shfacfo}

update sailfact set 
TaxID = NULL
,ReferenceID = NULL
,StatusOfSendingTaxes = 'آماده ارسال'
,TaxSubmissionDate = NULL
,TaxSubmissionTime = NULL
,ReferenceNo = NULL
,RandomNumber_10digit = NULL
,SendDateAndTimeOnSM = NULL
,SendDateAndTimeOnFactor = NULL
,StatusOfSendingTaxesInt=0
where shfacfo in (@Shfac) and active = 't'";
                        ScriptSM += $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({(int)StatusFactor.Replaced}, '{NewTaxID}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {KindTasvieh}, {invoiceDTO.Shfacfo}, {(int)StatusSM.SuccessfulSentToSM}, 0, 1)
";
                    }
                    else
                    {
                        // For New, Modified and other statuses, the activity and SM_Details rows
                        // are written first; then the active sailfact row gets the sent id, the
                        // reference, status 1, the submission stamp and both Unix times.
                        ScriptSM += $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {ActionID}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, '{ActionName} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {SqlText(TaxIDForSM)} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} ## uid : {Uid} Status : SUCCESS'
, '{invoiceDTO.StatusFactor}')
";
                        // StatusSM.SuccessfulSentToSM marks this row as confirmed; ShBackSanad is
                        // 0 because no return document is involved.
                        ScriptSM += $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({invoiceDTO.StatusFactor}, '{SqlText(TaxIDForSM)}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {KindTasvieh}, {invoiceDTO.Shfacfo}, {(int)StatusSM.SuccessfulSentToSM}, 0, 1)
";
                        // Repeats the header's Taxid choice, so the stored id is the one actually
                        // sent.
                        string SentTaxID = invoiceDTO.StatusFactor == (int)StatusFactor.New ? StrTaxID : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? NewTaxID : StrTaxID);
                        // RandomNumber_10digit stores Uid; CheckInvoiceForSendingToSM reads it
                        // back for its Uid-based inquiry.
                        ScriptSM = ScriptSM + "\r\n" + $@"declare @Shfacfo int = {invoiceDTO.Shfacfo}
declare @LastRdf_ int = ((select MAX(s.rdf__) from sailfact s where s.shfacfo = @Shfacfo)-1)
update sailfact set 
TaxID = '{SqlText(SentTaxID)}'
,ReferenceID = '{ReferenceNumber}'
,StatusOfSendingTaxes = 'ارسال موفقيت آميز'
,StatusOfSendingTaxesInt = 1
,TaxSubmissionDate = dbo.ReturnDateServer()
,TaxSubmissionTime = (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
,ReferenceNo = '{SqlText(SentTaxID)}'
,RandomNumber_10digit = '{Uid}'
,SendDateAndTimeOnSM = '{UnixMillisecondsNow}'
,SendDateAndTimeOnFactor = '{FactorDateTime}'
,TaxType = {KindTasvieh}
where shfacfo = @Shfacfo and active = 't'" + "\r\n";
                    }

                    // All statements of the chosen branch go to the database as one script in one
                    // call.
                    ToolBox.RunTaskExecuteNonQuery(ScriptSM);
                }
                else if (InquiryRes.First().Status.Trim().ToLower() == "pending" || InquiryRes.First().Status.Trim().ToUpper() == "IN_PROGRESS")
                {
                    // StrTaxID for New and Replaced, NewTaxID for Modified, StrTaxID for anything
                    // else.
                    string ReferenceNo = (invoiceDTO.StatusFactor == (int)StatusFactor.New || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? StrTaxID : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? NewTaxID : StrTaxID);
                    // nvarchar(5) stores the time as HH:mm, which ParseShamsiDateTime still reads
                    // as hour and minute.
                    string ScriptPending = "\r\n" + $@"declare @Shfacfo int = {invoiceDTO.Shfacfo}
declare @LastRdf_ int = ((select MAX(s.rdf__) from sailfact s where s.shfacfo = @Shfacfo)-1)
update sailfact set 
TaxID = ''
,ReferenceID = '{ReferenceNumber}'
,StatusOfSendingTaxes = 'ارسال نامشخص # pending'
,StatusOfSendingTaxesInt = -1
,TaxSubmissionDate = dbo.ReturnDateServer()
,TaxSubmissionTime = (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(5)))
,ReferenceNo = '{SqlText(ReferenceNo)}'
,RandomNumber_10digit = '{Uid}'
,SendDateAndTimeOnSM = ''
,SendDateAndTimeOnFactor = '{FactorDateTime}'
,TaxType = {KindTasvieh}
where shfacfo = @Shfacfo and active = 't'" + "\r\n";
                    ScriptPending += $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {ActionID}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, '{ActionName} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {SqlText(TaxIDForSM)} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} ## uid : {Uid} Status : pending'
, '{invoiceDTO.StatusFactor}')
";
                    // StatusSM.Unknown keeps the row open for CheckInvoiceForSendingToSM to
                    // resolve.
                    ScriptPending += $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({invoiceDTO.StatusFactor}, '{SqlText(TaxIDForSM)}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {KindTasvieh}, {invoiceDTO.Shfacfo}, {(int)StatusSM.Unknown}, 0, 1)
";
                    ToolBox.RunTaskExecuteNonQuery(ScriptPending);

                    result.Add(false, "اين فاكتور در دست بررسي قرار گرفت، لطفا مجددا وضعيت فاكتور را چك كنيد");
                }
                else
                {
                    // A rejection's Data is deserialised as MyData, and its error messages are
                    // joined one per line into the reply; without Data, a generic message is
                    // returned.
                    string DataMyError = "";
                    if (InquiryRes != null && InquiryRes.First() != null && InquiryRes.First().Data != null)
                    {
                        var DataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(InquiryRes.First().Data.ToString());
                        var Message = DataResult.error.Select(e => e.message);

                        DataMyError = string.Join("\r\n", Message);
                        result.Add(false, DataMyError);
                    }
                    else
                    {
                        result.Add(false, "قادر به بازيابي اطلاعات فاكتور بر اساس شماره مرجع نيست، لطفا مجددا وضعيت فاكتور را چك كنيد");
                    }

                    // Only a New invoice records the rejection in sailfact, SM_Details (status
                    // Unknown) and UserActivities; for other statuses the stored state stays as it
                    // was.
                    if (invoiceDTO.StatusFactor == (int)StatusFactor.New)
                    {
                        string ReferenceNo = (invoiceDTO.StatusFactor == (int)StatusFactor.New || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? StrTaxID : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? NewTaxID : StrTaxID);
                        // This also writes a submission stamp, so the 300-minute guard applies
                        // after a rejected New send as well.
                        string ScriptError = "\r\n" + $@"declare @Shfacfo int = {invoiceDTO.Shfacfo}
declare @LastRdf_ int = ((select MAX(s.rdf__) from sailfact s where s.shfacfo = @Shfacfo)-1)
update sailfact set 
TaxID = ''
,ReferenceID = '{ReferenceNumber}'
,StatusOfSendingTaxes = 'خطا در ارسال به سامانه'
,StatusOfSendingTaxesInt = -1
,TaxSubmissionDate = dbo.ReturnDateServer()
,TaxSubmissionTime = (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(5)))
,ReferenceNo = '{SqlText(ReferenceNo)}'
,RandomNumber_10digit = '{Uid}'
,SendDateAndTimeOnSM = ''
,SendDateAndTimeOnFactor = '{FactorDateTime}'
,TaxType = {KindTasvieh}
where shfacfo = @Shfacfo and active = 't'" + "\r\n";
                        ScriptError += $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {ActionID}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, '{ActionName} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {SqlText(TaxIDForSM)} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} ## uid : {Uid} Status : Error'
, '{invoiceDTO.StatusFactor}')
";
                        ScriptError += $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({invoiceDTO.StatusFactor}, '{SqlText(TaxIDForSM)}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {KindTasvieh}, {invoiceDTO.Shfacfo}, {(int)StatusSM.Unknown}, 0, 1)
";
                        ToolBox.RunTaskExecuteNonQuery(ScriptError);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log beside the key file. The row is then
                // marked uncertain with status -1 and a submission stamp, so the cooldown applies,
                // and SM_Details gets StatusSM.Error.
                SaveErrorToFile("Error Main " + ex.ToString(), PrivateKeyFilePath);

                // These are computed again because the try-block locals are out of scope here; the
                // mappings match those in the try block.
                int KindTasvieh = invoiceDTO.Naghd ? 1 : (invoiceDTO.Nasieh ? 2 : (invoiceDTO.NaghdAndPOs ? 3 : 1));
                int ActionID = invoiceDTO.StatusFactor == (int)StatusFactor.New ? 355 : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? 356 : 1200);
                string ActionName = invoiceDTO.StatusFactor == (int)StatusFactor.New ? "ايجاد" : (invoiceDTO.StatusFactor == (int)StatusFactor.Modified ? "ويرايش" : "--");
                string TaxIDForSM = invoiceDTO.StatusFactor == (int)StatusFactor.New ? StrTaxID : NewTaxID;

                // ReferenceNumber, StrTaxID and Uid hold whatever was reached before the exception
                // and may still be empty; SendDateAndTimeOnFactor is left empty.
                string ScriptCatch = "\r\n" + $@"declare @Shfacfo int = {invoiceDTO.Shfacfo}
declare @LastRdf_ int = ((select MAX(s.rdf__) from sailfact s where s.shfacfo = @Shfacfo)-1)
update sailfact set 
TaxID = ''
,ReferenceID = '{ReferenceNumber}'
,StatusOfSendingTaxes = 'ارسال نامشخص # pending'
,StatusOfSendingTaxesInt = -1
,TaxSubmissionDate = dbo.ReturnDateServer()
,TaxSubmissionTime = (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(5)))
,ReferenceNo = '{SqlText(StrTaxID)}'
,RandomNumber_10digit = '{Uid}'
,SendDateAndTimeOnSM = ''
,SendDateAndTimeOnFactor = ''
,TaxType = {KindTasvieh}
where shfacfo = @Shfacfo and active = 't'" + "\r\n";
                ScriptCatch += $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {ActionID}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, '{ActionName} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {SqlText(TaxIDForSM)} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} ## uid : {Uid} Status : Error'
, '{invoiceDTO.StatusFactor}')
";
                ScriptCatch += $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({invoiceDTO.StatusFactor}, '{SqlText(TaxIDForSM)}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {KindTasvieh}, {invoiceDTO.Shfacfo}, {(int)StatusSM.Error}, 0, 1)
";
                ToolBox.RunTaskExecuteNonQuery(ScriptCatch);

                // The reply warns that the invoice may already be registered and asks that it not
                // be sent again.
                result.Add(false, "\r\nممكن است فاكتور در سامانه موديان ثبت شده باشد، لطفا سامانه موديان را چك كنيد و در صورت لزوم با تيم پشتيباني تماس حاصل نماييد و فرستادن مجدد فاكتور خودداري نماييد");
                return result;
            }
        }
        /// <summary>
        /// Appends one error entry to a text file named after the current second, in the key file's
        /// folder. A path ending in '\privatekey.txt' loses that suffix to give the folder. Calls
        /// within the same second share one file, and colons are stripped from the message. Any I/O
        /// exception is swallowed, so logging does not interrupt the caller.
        /// </summary>
        private static void SaveErrorToFile(string errorMessage, string PrivateKeyFilePath)
        {
            try
            {
                // The format yyyy-MM-dd_HH-mm-ss uses no colons, so the file name is valid on
                // Windows.
                string filePath = string.Format(@"{0}\{1:yyyy-MM-dd_HH-mm-ss}.txt", PrivateKeyFilePath.Replace(@"\privatekey.txt", string.Empty), DateTime.Now);
                // Creates the folder when it is missing; an existing folder is left as is.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                System.IO.File.AppendAllText(filePath, string.Format("[{0}] {1}", DateTime.Now, errorMessage.Replace(":", string.Empty)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rechecks an invoice that was already sent. After the settings and handshake, a stored
        /// status of 1 answers success at once. Otherwise an inquiry by Uid is tried first, and an
        /// inquiry by ReferenceID decides if that gives no answer. A final failure deactivates the
        /// SM_Details row and resets sailfact to ready.
        /// </summary>
        [HttpPost("CheckInvoiceForSendingToSM")]
        public async Task<Dictionary<bool, string>> CheckInvoiceForSendingToSM([FromBody] InvoiceDTO invoiceDTO)
        {
            Dictionary<bool, string> result = new Dictionary<bool, string>();
            var result1 = string.Empty;

            // Null, empty or '--' means no reference was stored, so nothing can be inquired and no
            // tax API call is made.
            if (invoiceDTO.ReferenceID == null || invoiceDTO.ReferenceID == string.Empty || invoiceDTO.ReferenceID == "--")
            {
                result1 = "اين فاكتور به سامانه ارسال نشده است";
                result.Add(false, result1);
                return result;
            }

            string PrivateKeyFilePath = string.Empty;

            // Same settings loading, validation and messages as in SendInvoiceToSM.
            var GetSettingSM = "select \r\n  id\r\n, dis\r\n, [value]\r\nfrom overal_setting where id in (367,368,369)";
            var OveralSetting = await ToolBox.RunTask<overal_setting>(GetSettingSM);

            if (OveralSetting == null || OveralSetting.Count == 0)
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";
                result.Add(false, result1);
                return result;
            }

            if (OveralSetting.Any(a => a.value == 0))
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";

                if (OveralSetting.First(f => f.id == 367).value == 0 || OveralSetting.First(f => f.id == 367).dis == "" || OveralSetting.First(f => f.id == 367).dis == "A12B34")
                {
                    result1 += "\n\rشناسه حافظه يكتا مالياتي وارد نشده ";
                }
                else if (OveralSetting.First(f => f.id == 368).value == 0 || OveralSetting.First(f => f.id == 368).dis == "" || OveralSetting.First(f => f.id == 368).dis == "12345678910")
                {
                    result1 += "\n\rشناسه ملي وارد نشده";
                }
                else if (OveralSetting.First(f => f.id == 369).value == 0 || OveralSetting.First(f => f.id == 369).dis == "" || OveralSetting.First(f => f.id == 369).dis == "privatekey.txt")
                {
                    result1 += "\n\rآدرس فايل كليد خصوصي سامانه وارد نشده";
                }

                result.Add(false, result1);
                return result;
            }
            else
            {
                invoiceDTO.HafezeYekta = OveralSetting.First(f => f.id == 367).dis;

                invoiceDTO.ShenaseMeli = OveralSetting.First(f => f.id == 368).dis;

                PrivateKeyFilePath = OveralSetting.First(f => f.id == 369).dis;
            }

            string UrlApi = "https://tp.tax.gov.ir/req/api";

            // Unlike the send paths, failures of Init, server information or token here are not
            // caught and propagate out of the action.
            TaxApiService.Instance.Init(invoiceDTO.HafezeYekta, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

            await TaxApiService.Instance.TaxApis.GetServerInformationAsync();

            await TaxApiService.Instance.TaxApis.RequestTokenAsync();

            // isnull maps a never-set status to 0, the ready state.
            var GetStatusFactor  = $@"
select isnull(StatusOfSendingTaxesInt,0) as 'StatusOfSendingTaxesInt' from sailfact where shfacfo = {invoiceDTO.Shfacfo} and active = 't'
";
            var SailFactServices = await ToolBox.RunTask<SailFactService>(GetStatusFactor);
            var StatusOfSendingTaxesInt = SailFactServices.FirstOrDefault().StatusOfSendingTaxesInt;
            
            // 1 is the value the success script writes, so a recorded success skips any remote
            // inquiry.
            if(StatusOfSendingTaxesInt == 1)
            {
                result1 = "اين فاكتور با موفقيت در سامانه موديان ثبت شده است";
                result.Add(true, result1);
                return result;
            }

            // An exception in the Uid path, or a status other than success or pending, falls
            // through to the inquiry by ReferenceID.
            try
            {
                var GetUid = $@"
select isnull(RandomNumber_10digit,'') as 'RandomNumber_10digit' from sailfact where shfacfo = {invoiceDTO.Shfacfo} and active = 't'
";
                // RandomNumber_10digit holds the Uid saved by a successful or pending send; isnull
                // turns a missing one into '', which skips this path.
                var Uid = (await ToolBox.RunTask<SailFactService>(GetUid)).FirstOrDefault().RandomNumber_10digit;
                if (Uid != string.Empty)
                {
                    // The Uid is paired with HafezeYekta as the fiscal id for the inquiry.
                    UidAndFiscalId uidAndFiscalId = new UidAndFiscalId(Uid, invoiceDTO.HafezeYekta);

                    var InquiryByUidAndFiscalId = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId>() { uidAndFiscalId });

                    if (InquiryByUidAndFiscalId.First().Status == "SUCCESS")
                    {
                        // Only the SM_Details row named by SMDetailsID is marked successful;
                        // sailfact is not changed here.
                        ToolBox.RunTaskExecuteNonQuery($@"
update SM_Details set [StatusSM] = {(int)StatusSM.SuccessfulSentToSM} where [SMDetailsID] = {invoiceDTO.SMDetailsID}
");
                        result1 = "اين فاكتور با موفقيت در سامانه موديان ثبت شده است";
                        result.Add(true, result1);
                        return result;
                    }
                    else if (InquiryByUidAndFiscalId.First().Status.Trim().ToLower() == "pending" || InquiryByUidAndFiscalId.First().Status.Trim().ToUpper() == "IN_PROGRESS")
                    {
                        result1 = "اين فاكتور در سامانه موديان در حال بررسي است";
                        result.Add(false, result1);
                        return result;
                    }
                }
            }
            catch
            {

            }

            // Decides the outcome when the stored status is not 1 and the Uid path returned
            // nothing.
            var InquiryByReferenceIdAsync = await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(new List<string>() { invoiceDTO.ReferenceID });
            if (InquiryByReferenceIdAsync.First().Status == "SUCCESS")
            {
                ToolBox.RunTaskExecuteNonQuery($@"
update SM_Details set [StatusSM] = {(int)StatusSM.SuccessfulSentToSM} where [SMDetailsID] = {invoiceDTO.SMDetailsID}
");
                result1 = "اين فاكتور با موفقيت در سامانه موديان ثبت شده است";
                result.Add(true, result1);
            }
            else if (InquiryByReferenceIdAsync.First().Status.Trim().ToLower() == "pending" || InquiryByReferenceIdAsync.First().Status.Trim().ToUpper() == "IN_PROGRESS")
            {
                result1 = "اين فاكتور در سامانه موديان در حال بررسي است";
                result.Add(false, result1);
            }
            else
            {
                // Same MyData error extraction as in SendInvoiceToSM.
                string DataMyError = "";
                if (InquiryByReferenceIdAsync != null && InquiryByReferenceIdAsync.First() != null && InquiryByReferenceIdAsync.First().Data != null)
                {
                    var DataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(InquiryByReferenceIdAsync.First().Data.ToString());
                    var Message = DataResult.error.Select(e => e.message);

                    DataMyError = string.Join("\r\n", Message);
                    result.Add(false, DataMyError);
                }
                else
                {
                    result.Add(false, "اين فاكتور در سامانه موديان ثبت نشده است");
                }

                // Deactivates the SM_Details row and returns sailfact to status 0 with null tax
                // fields, so the New guard in SendInvoiceToSM lets the invoice be sent again.
                string UpdateRowInSMDetails = $@"
update SM_Details set [Active] = 0 where [SMDetailsID] = {invoiceDTO.SMDetailsID}

update sailfact set 
TaxID = NULL
,ReferenceID = NULL
,StatusOfSendingTaxes = 'آماده ارسال'
,StatusOfSendingTaxesInt = 0
,TaxSubmissionDate = NULL
,TaxSubmissionTime = NULL
,ReferenceNo = NULL
,RandomNumber_10digit = NULL
,SendDateAndTimeOnSM = NULL
,SendDateAndTimeOnFactor = NULL
where shfacfo = {invoiceDTO.Shfacfo} and active = 't'
";

                ToolBox.RunTaskExecuteNonQuery(UpdateRowInSMDetails);
            }

            return result;
        }

        /// <summary>
        /// Sends one return document, numbered ShSanadBargashti, against invoice Shfacfo. Totals
        /// and lines come from VW_AllBargashti rows with act_id 21 for that document, not from
        /// sailfact lines. Outcomes go only to SM_Details and UserActivities, with KindSM Delete
        /// and ShBackSanad set to the document number; sailfact is not changed.
        /// </summary>
        [HttpPost("SendBargashtiToSM")]
        public async Task<Dictionary<bool, string>> SendBargashtiToSM([FromBody] InvoiceDTO invoiceDTO)
        {
            Dictionary<bool, string> result = new Dictionary<bool, string>();
            var result1 = string.Empty;
            string StrTaxID = string.Empty;
            string ReferenceNumber = string.Empty;
            string NewTaxID = string.Empty;
            string PrivateKeyFilePath = string.Empty;

            // Same settings loading, validation and messages as in SendInvoiceToSM.
            var GetSettingSM = "select \r\n  id\r\n, dis\r\n, [value]\r\nfrom overal_setting where id in (367,368,369)";
            var OveralSetting = await ToolBox.RunTask<overal_setting>(GetSettingSM);

            if (OveralSetting == null || OveralSetting.Count == 0)
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";
                result.Add(false, result1);
                return result;
            }

            if (OveralSetting.Any(a => a.value == 0))
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";

                if (OveralSetting.First(f => f.id == 367).value == 0 || OveralSetting.First(f => f.id == 367).dis == "" || OveralSetting.First(f => f.id == 367).dis == "A12B34")
                {
                    result1 += "\n\rشناسه حافظه يكتا مالياتي وارد نشده ";
                }
                else if (OveralSetting.First(f => f.id == 368).value == 0 || OveralSetting.First(f => f.id == 368).dis == "" || OveralSetting.First(f => f.id == 368).dis == "12345678910")
                {
                    result1 += "\n\rشناسه ملي وارد نشده";
                }
                else if (OveralSetting.First(f => f.id == 369).value == 0 || OveralSetting.First(f => f.id == 369).dis == "" || OveralSetting.First(f => f.id == 369).dis == "privatekey.txt")
                {
                    result1 += "\n\rآدرس فايل كليد خصوصي سامانه وارد نشده";
                }

                result.Add(false, result1);
                return result;
            }
            else
            {
                invoiceDTO.HafezeYekta = OveralSetting.First(f => f.id == 367).dis;

                invoiceDTO.ShenaseMeli = OveralSetting.First(f => f.id == 368).dis;

                PrivateKeyFilePath = OveralSetting.First(f => f.id == 369).dis;
            }

            try
            {
                string UrlApi = "https://tp.tax.gov.ir/req/api";
                var HafezeYektaFactor = invoiceDTO.HafezeYekta;

                // The subqueries total price, discount, unit prices, row count and tax for this
                // return. Tax per row is kol_price_tafif × (ptax + pavarez) / 100, for example
                // 1000 at 9 + 0 percent gives 90. isnull turns a return with no rows into zeros;
                // the header fields still come from the active invoice row.
                var GetSailFactService = $@"select 
isnull((select sum(v.kol_price) from VW_AllBargashti v where v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}),0) as 'sumlineall_fel'
,isnull((select sum(v.litakhma) from VW_AllBargashti v where v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}),0) as 'SumTafifAghlam_fel'
,isnull((select sum(v.jozprice) from VW_AllBargashti v where v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}),0) as 'JozPrice'
,isnull((select count(*) from VW_AllBargashti v where v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}),0) as 'Count'
,isnull((select sum(v.kol_price_tafif * (v.ptax + v.pavarez) / 100) from VW_AllBargashti v where v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}),0) as 'tax_fel'
, s.[TaxID] as 'TaxID'
, s.vazn as 'vazn'
, s.date as 'date'
, s.time_ as 'time_'
, s.[ReferenceID] as 'ReferenceID'
, isnull(s.[StatusOfSendingTaxes],'') as 'StatusOfSendingTaxes'
, isnull(s.[TaxSubmissionDate],'') as 'TaxSubmissionDate'
, isnull(s.[TaxSubmissionTime],'') as 'TaxSubmissionTime'
, s.[ReferenceNo] as 'ReferenceNo'
, s.[RandomNumber_10digit] as 'RandomNumber_10digit'
, isnull(c.c_mel,'')  as 'CodeMeli'
, isnull(c.Shenaseh_Egh,'') as 'ShenaseEghtesadi'
, isnull(c.PersonalityType,1) as 'PersonalityType'
, isnull(c.ShenaseHoviati,1) as 'ShenaseHoviati'
, isnull(s.CodeShobeForoshande,'') as 'CodeShobeForoshande'
, isnull(c.KindSM,0) as 'KindSM'
from back_sanad b
inner join sailfact s on b.shfac = s.shfacfo
inner join CUSTOMERS c on s.shmo = c.SHMO
where b.kind = 1 and b.shfac = {invoiceDTO.Shfacfo} and b.Active = 1 and s.active = 't'";
                
                SailFactService Shfac = (await ToolBox.RunTask<SailFactService>(GetSailFactService)).FirstOrDefault();

                // One line per view row of the return, ordered by rdf_kh (aliased RDF), so the
                // last-line balancing in the loop works as in SendInvoiceToSM. Vazn is fixed at 0,
                // so every Nw becomes 1.
                var GetSailFactSubsService = $@"
select
v.mohvah as 'Mohvah'
,i.KalaID as 'Coka'
,i.naka as 'naka'
,v.tedvah as 'tedvah_fel'
,v.tedjoz as 'tedjoz_fel'
,v.jozprice as 'JOZPRICE'
,v.rdf_kh as 'RDF'
,v.litakhma as 'litakhma_fel'
,(isnull(v.pavarez,0) + isnull(v.ptax,0)) as 'ptax'
,(v.kol_price_tafif * (isnull(v.pavarez,0) + isnull(v.ptax,0)) / 100) as 'tax_fel'
,0 as 'Vazn'
from back_sanad b
inner join sailfact s on b.shfac = s.shfacfo
inner join CUSTOMERS c on s.shmo = c.SHMO
inner join VW_AllBargashti v on v.shfac = b.shfac and v.act_id = 21 and v.sh_back_sanad = {invoiceDTO.ShSanadBargashti}
inner join inventory i on v.shka = i.shka
where b.kind = 1 and b.shfac = {invoiceDTO.Shfacfo} and b.Active = 1 and s.active = 't'
order by v.rdf_kh
";

                List<SubSailFactService> SubSailFacts = await ToolBox.RunTask<SubSailFactService>(GetSailFactSubsService);


                // Unlike the invoice path, the cooldown is 180 minutes and applies only when the
                // stored status text contains 'pending'.
                if (Shfac.TaxSubmissionDate != string.Empty && Shfac.TaxSubmissionTime != string.Empty && Shfac.StatusOfSendingTaxes.Contains("pending"))
                {
                    var TimeAfterSend = DateTime.Now - ParseShamsiDateTime(Shfac.TaxSubmissionDate + " " + Shfac.TaxSubmissionTime);
                    if (TimeAfterSend.TotalMinutes < 180)
                    {
                        result.Add(false, "ارسال فاكتور به سامانه با خطا مواجه شده است لطفا ساعاتي ديگر تلاش كنيد");
                        return result;
                    }
                }

                var FactorDateTime = ReturnDateTime(Shfac.date, Shfac.time_, PrivateKeyFilePath);
                var FactorGregorianDateTime = ReturnDateTimeFactor(Shfac.date, Shfac.time_, PrivateKeyFilePath);

                TaxApiService.Instance.Init(HafezeYektaFactor, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

                var CurrentDate = DateTime.Now;
                var dtoffsetNow = new DateTimeOffset(CurrentDate);
                var UnixMillisecondsNow = dtoffsetNow.ToUnixTimeMilliseconds();
                Random random = new Random();
                // A fresh serial is always drawn; no serial from an earlier attempt is reused.
                long randomValue = random.Next(100000000, 999999999);
                // StrTaxID is the original invoice's id when supplied and becomes Irtaxid;
                // NewTaxID, from the same serial and the current time, is this return's own id.
                StrTaxID = invoiceDTO.TaxID == string.Empty || invoiceDTO.TaxID == "--" ? TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(HafezeYektaFactor, randomValue * 10, FactorGregorianDateTime) : invoiceDTO.TaxID;

                NewTaxID = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(HafezeYektaFactor, randomValue * 10, CurrentDate);

                // Failures of the server information and token calls are only logged, as in
                // SendInvoiceToSM.
                try
                {
                    TaxApiService.Instance.TaxApis.GetServerInformation();
                }
                catch(Exception ex)
                {
                    SaveErrorToFile("GetServerInformation " + ex.Message, PrivateKeyFilePath);
                }

                try
                {
                    await TaxApiService.Instance.TaxApis.RequestTokenAsync();
                }
                catch (Exception ex)
                {
                    SaveErrorToFile("RequestTokenAsync " + ex.Message, PrivateKeyFilePath);
                }

                // There is no separate avarez term because tax_fel here already includes both
                // percentages.
                decimal FactorTotal = (Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()) - Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault())) + Math.Truncate(Shfac.tax_fel.GetValueOrDefault());

                // New and Delete set Indatim to the invoice time and Indati2m to now; Modified and
                // Replaced swap the two. Taxid is NewTaxID for Modified, Delete and Replaced and
                // StrTaxID for New. Tocv, Torv and Tonw come from the return sums and the invoice
                // vazn, with a truncated weight of 0 mapped to 1.
                var InvoiceHeaderDto = new InvoiceHeaderDto()
                {
                    Inty = Shfac.KindSM == 0 ? ((Shfac.CodeMeli != null && Shfac.CodeMeli.Length > 5 && (Shfac.ShenaseEghtesadi == null || Shfac.ShenaseEghtesadi == string.Empty || Shfac.ShenaseEghtesadi == "--")) ? 2 : 1) : Shfac.KindSM
                    ,
                    Inp = 1,
                    Inno = $"{randomValue}0",
                    Ins = invoiceDTO.StatusFactor,
                    Tins = invoiceDTO.ShenaseMeli
                    ,
                    Tprdis = Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()),
                    Tdis = Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault()),
                    Tvam = Math.Truncate(Shfac.tax_fel.GetValueOrDefault()),
                    Todam = 0,
                    Tbill = FactorTotal,
                    Setm = invoiceDTO.Naghd ? 1 : invoiceDTO.Nasieh ? 2 : 1,
                    Cap = invoiceDTO.NaghdAndPOs ? 0 : (invoiceDTO.Naghd ? FactorTotal : (invoiceDTO.Nasieh ? 0 : FactorTotal)),
                    Insp = invoiceDTO.Nasieh ? FactorTotal : 0,
                    Tvop = 0,
                    Tax17 = 0,
                    Indatim = ((invoiceDTO.StatusFactor == (int)StatusFactor.New || invoiceDTO.StatusFactor == (int)StatusFactor.Delete) ? FactorDateTime : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? UnixMillisecondsNow : FactorDateTime)),
                    Indati2m = ((invoiceDTO.StatusFactor == (int)StatusFactor.New || invoiceDTO.StatusFactor == (int)StatusFactor.Delete) ? UnixMillisecondsNow : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? FactorDateTime : UnixMillisecondsNow)),
                    Taxid = invoiceDTO.StatusFactor == (int)StatusFactor.New ? StrTaxID : ((invoiceDTO.StatusFactor == (int)StatusFactor.Modified || invoiceDTO.StatusFactor == (int)StatusFactor.Delete || invoiceDTO.StatusFactor == (int)StatusFactor.Replaced) ? NewTaxID : StrTaxID),
                    Tob = Shfac.PersonalityType,
                    Tinb = (Shfac.ShenaseEghtesadi == null || Shfac.ShenaseEghtesadi == string.Empty || Shfac.ShenaseEghtesadi == "--") ? "12345678912345" : Shfac.ShenaseEghtesadi,
                    Bbc = (Shfac.CodeShobeForoshande == string.Empty || Shfac.CodeShobeForoshande == "--") ? null : Shfac.CodeShobeForoshande,
                    Bid = (Shfac.PersonalityType == (int)PersonalityType.Natural && (Shfac.CodeMeli == null || Shfac.CodeMeli == string.Empty || Shfac.CodeMeli == "--")) ? null : (Shfac.CodeMeli != null && Shfac.CodeMeli != string.Empty && Shfac.CodeMeli != "--" ? Shfac.CodeMeli : Shfac.ShenaseHoviati),
                    Billid = "",
                    Cdcd = 10000,
                    Cdcn = "",
                    Irtaxid = StrTaxID.PadRight(22, '0'),
                    Scln = "",
                    Tadis = Math.Truncate(Shfac.sumlineall_fel.GetValueOrDefault()) - Math.Truncate(Shfac.SumTafifAghlam_fel.GetValueOrDefault()),
                    Tocv = Shfac.Count,
                    Tonw = (Math.Truncate(Shfac.vazn.GetValueOrDefault()) == 0 ? 1 : Math.Truncate(Shfac.vazn.GetValueOrDefault())),
                    Torv = Math.Truncate(Shfac.JozPrice),
                    Ft = 1
                };

                var BodyDto = new List<InvoiceBodyDto>();
                bool isLastItem = false;


                foreach (var item in SubSailFacts)
                {
                    decimal sumDiscountAmount = 0;
                    decimal sumAdisAmount = 0;
                    decimal sumtax = 0;
                    decimal sumPrice = 0;

                    // Same last-line balancing as in SendInvoiceToSM, against this header's return
                    // totals.
                    if (item.RDF == SubSailFacts.Max(a => a.RDF))
                    {
                        isLastItem = true;
                        sumDiscountAmount = BodyDto.Sum(a => a.Dis.GetValueOrDefault());
                        sumAdisAmount = BodyDto.Sum(a => a.Adis.GetValueOrDefault());
                        sumtax = BodyDto.Sum(a => a.Vam.GetValueOrDefault());
                        sumPrice = BodyDto.Sum(a => a.Tsstam.GetValueOrDefault());
                    }

                    // Vra uses the combined percentage already summed into the ptax alias; Vam
                    // uses tax_fel directly.
                    BodyDto.Add(new InvoiceBodyDto
                    {
                        Sstid = item.Coka
                        ,
                        Sstt = item.naka
                        ,
                        Mu = item.Mohvah == 1 ? "164" : "1627"
                        ,
                        Am = (item.tedvah_fel.GetValueOrDefault() * item.Mohvah) + item.tedjoz_fel.GetValueOrDefault()
                        ,
                        Fee = item.JOZPRICE
                        ,
                        Prdis = Math.Truncate(((item.tedvah_fel.GetValueOrDefault() * item.Mohvah) + item.tedjoz_fel.GetValueOrDefault()) * item.JOZPRICE),
                        Dis = !isLastItem ? Math.Truncate(item.litakhma_fel.GetValueOrDefault()) : (InvoiceHeaderDto.Tdis - sumDiscountAmount),
                        Adis = !isLastItem ? Math.Truncate(((item.tedvah_fel.GetValueOrDefault() * item.Mohvah) + item.tedjoz_fel.GetValueOrDefault()) * item.JOZPRICE) - Math.Truncate(item.litakhma_fel.GetValueOrDefault()) : InvoiceHeaderDto.Tadis - sumAdisAmount,
                        Vra = Math.Truncate(item.ptax.GetValueOrDefault()),
                        Vam = !isLastItem ? Math.Truncate(item.tax_fel.GetValueOrDefault()) : (InvoiceHeaderDto.Tvam - sumtax),
                        Tsstam = !isLastItem ? (Math.Truncate(((item.tedvah_fel.GetValueOrDefault() * item.Mohvah) + item.tedjoz_fel.GetValueOrDefault()) * item.JOZPRICE) - Math.Truncate(item.litakhma_fel.GetValueOrDefault()) + Math.Truncate(item.tax_fel.GetValueOrDefault())) : (InvoiceHeaderDto.Tbill - sumPrice),
                        Bros = 0,
                        Cfee = 1,
                        Consfee = 0,
                        Cop = 0,
                        Exr = 1,
                        Nw = Math.Truncate(item.Vazn) == 0 ? 1 : Math.Truncate(item.Vazn),
                        Odam = 0,
                        Odr = 0
                        ,
                        Odt = "",
                        Olam = 0,
                        Olr = 0
                        ,
                        Olt = "",
                        Sscv = 1,
                        Ssrv = Math.Truncate(item.JOZPRICE),
                        Tcpbs = 0,
                        Vop = 0
                    });
                }


                // Only a Naghd return gets a payment entry; POS details are not read for returns.
                List<PaymentDto> PaymentDtos = new List<PaymentDto>();
                if (invoiceDTO.Naghd)
                {
                    PaymentDtos.Add(new PaymentDto()
                    {
                        Pmt = 1,
                        Pv = (long)FactorTotal,
                        Pdt = ReturnDateTime(Shfac.date, Shfac.time_, PrivateKeyFilePath)
                    });
                }

                List<InvoiceDto> invoiceDtos = new List<InvoiceDto>()
                {
                    new InvoiceDto()
                    {
                        Body = BodyDto
                        ,
                        Header = InvoiceHeaderDto
                        ,
                        Payments = PaymentDtos
                    }
                };

                // Same send, fixed ten-second wait and second handshake as in SendInvoiceToSM,
                // with the re-handshake failures reaching the catch.
                var PostApi = await TaxApiService.Instance.TaxApis.SendInvoicesAsync(invoiceDtos, null);
                await Task.Delay(10000);

                var Res = PostApi.Body.Result.First();
                ReferenceNumber = Res.ReferenceNumber;

                TaxApiService.Instance.Init(HafezeYektaFactor, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

                await TaxApiService.Instance.TaxApis.GetServerInformationAsync();

                await TaxApiService.Instance.TaxApis.RequestTokenAsync();

                var InquiryRes = await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(new List<string>() { ReferenceNumber });

                if (InquiryRes.First().Status == "SUCCESS")
                {

                    result.Add(true, string.Empty);

                    // The SM_Details row always has KindSM Delete and is tied to the return by
                    // ShBackSanad; KindTasvieh follows the Naghd, Nasieh, NaghdAndPOs order used
                    // elsewhere.
                    string ScriptNewSM = $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({(int)StatusFactor.Delete}, '{NewTaxID}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {(invoiceDTO.Naghd ? 1 : (invoiceDTO.Nasieh ? 2 : (invoiceDTO.NaghdAndPOs ? 3 : 1)))}, {invoiceDTO.Shfacfo}, {(int)StatusSM.SuccessfulSentToSM}, {invoiceDTO.ShSanadBargashti}, 1)
";
                    string ScriptNewActivities = $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {(int)WorkAction.BargashtAzForooshSM}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, 'برگشت از فروش شماره سند {invoiceDTO.ShSanadBargashti} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {NewTaxID} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} Status : SUCCESS'
, '{invoiceDTO.StatusFactor}')
";

                    // The SM_Details insert and the activity log go to the database as one script.
                    ToolBox.RunTaskExecuteNonQuery(ScriptNewSM + ScriptNewActivities);
                }
                else if (InquiryRes.First().Status.Trim().ToLower() == "pending" || InquiryRes.First().Status.Trim().ToUpper() == "IN_PROGRESS")
                {
                    // Pending leaves the row with StatusSM.Unknown, for CheckForSendingToSM to
                    // resolve later.
                    string ScriptNewSM = $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({(int)StatusFactor.Delete}, '{NewTaxID}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {(invoiceDTO.Naghd ? 1 : (invoiceDTO.Nasieh ? 2 : (invoiceDTO.NaghdAndPOs ? 3 : 1)))}, {invoiceDTO.Shfacfo}, {(int)StatusSM.Unknown}, {invoiceDTO.ShSanadBargashti}, 1)
";
                    string ScriptNewActivities = $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {(int)WorkAction.BargashtAzForooshSM}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, 'برگشت از فروش شماره سند {invoiceDTO.ShSanadBargashti} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {NewTaxID} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} Status : pending'
, '{invoiceDTO.StatusFactor}')
";

                    ToolBox.RunTaskExecuteNonQuery(ScriptNewSM + ScriptNewActivities);

                    result.Add(false, "اين فاكتور در دست بررسي قرار گرفت، لطفا مجددا وضعيت فاكتور را چك كنيد");
                }
                else
                {
                    // A rejection only builds the reply; nothing is written to the database on
                    // this path.
                    string DataMyError = "";
                    if (InquiryRes != null && InquiryRes.First() != null && InquiryRes.First().Data != null)
                    {
                        var DataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(InquiryRes.First().Data.ToString());
                        var Message = DataResult.error.Select(e => e.message);

                        DataMyError = string.Join("\r\n", Message);
                        result.Add(false, DataMyError);
                    }
                    else
                    {
                        result.Add(false, "قادر به بازيابي اطلاعات فاكتور بر اساس شماره مرجع نيست، لطفا مجددا وضعيت فاكتور را چك كنيد");
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Logs, then writes SM_Details with StatusSM.Error plus an activity. NewTaxID and
                // ReferenceNumber may still be empty, depending on where the exception occurred.
                SaveErrorToFile("Error Main " + ex.ToString(), PrivateKeyFilePath);

                string ScriptNewSM = $@"
insert into dbo.SM_Details([KindSM], [TaxID], [TaxIDReference], [ReferenceID], [DateSM], [TimeSM], [KindTasvieh], [Shfacfo], [StatusSM], [ShBackSanad], [Active])
values({(int)StatusFactor.Delete}, '{NewTaxID}', '{SqlText(invoiceDTO.TaxID)}', '{ReferenceNumber}',dbo.ReturnDateServer(),(SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8))), {(invoiceDTO.Naghd ? 1 : (invoiceDTO.Nasieh ? 2 : (invoiceDTO.NaghdAndPOs ? 3 : 1)))}, {invoiceDTO.Shfacfo}, {(int)StatusSM.Error}, {invoiceDTO.ShSanadBargashti}, 1)
";
                string ScriptNewActivities = $@"
insert into UserActivities([UserID], [ActionID], [DateClient], [DateServer], [TimeServer], [GhabzNumber], [Shmo], [BankID], [Price], [Comment], [SpecailGUID])
values(
{invoiceDTO.UserID}
, {(int)WorkAction.BargashtAzForooshSM}
, dbo.ReturnDateServer()
, dbo.ReturnDateServer()
, (SELECT cast(CONVERT(time, GETDATE()) as nvarchar(8)))
, {invoiceDTO.Shfacfo}
, NULL
, NULL
, NULL
, 'برگشت از فروش شماره سند {invoiceDTO.ShSanadBargashti} فاكتور شماره {invoiceDTO.Shfacfo} در سامانه موديان ## TaxID : {NewTaxID} ## RefrenceID : {ReferenceNumber} ## RefrenceTaxID : {SqlText(invoiceDTO.TaxID)} Status : Error'
, '{invoiceDTO.StatusFactor}')
";

                ToolBox.RunTaskExecuteNonQuery(ScriptNewSM + ScriptNewActivities);

                result.Add(false, "\r\nممكن است فاكتور در سامانه موديان ثبت شده باشد، لطفا سامانه موديان را چك كنيد و در صورت لزوم با تيم پشتيباني تماس حاصل نماييد و فرستادن مجدد فاكتور خودداري نماييد");
                return result;
            }
        }

        /// <summary>
        /// Rechecks a return document by ReferenceID only. Success marks the SM_Details row
        /// SuccessfulSentToSM, and pending changes nothing. Any other outcome deactivates the row
        /// but, unlike CheckInvoiceForSendingToSM, leaves sailfact as it is.
        /// </summary>
        [HttpPost("CheckForSendingToSM")]
        public async Task<Dictionary<bool, string>> CheckForSendingToSM([FromBody] InvoiceDTO invoiceDTO)
        {
            Dictionary<bool, string> result = new Dictionary<bool, string>();
            var result1 = string.Empty;

            if (invoiceDTO.ReferenceID == null || invoiceDTO.ReferenceID == string.Empty || invoiceDTO.ReferenceID == "--")
            {
                result1 = "اين فاكتور به سامانه ارسال نشده است";
                result.Add(false, result1);
                return result;
            }

            string PrivateKeyFilePath = string.Empty;

            // Same settings loading, validation and messages as in SendInvoiceToSM.
            var GetSettingSM = "select \r\n  id\r\n, dis\r\n, [value]\r\nfrom overal_setting where id in (367,368,369)";
            var OveralSetting = await ToolBox.RunTask<overal_setting>(GetSettingSM);

            if (OveralSetting == null || OveralSetting.Count == 0)
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";
                result.Add(false, result1);
                return result;
            }

            if (OveralSetting.Any(a => a.value == 0))
            {
                result1 = "لطفا با پشتيباني نمونه تماس بگيريد جهت كانفيگ سرويس هاي سامانه موديان";

                if (OveralSetting.First(f => f.id == 367).value == 0 || OveralSetting.First(f => f.id == 367).dis == "" || OveralSetting.First(f => f.id == 367).dis == "A12B34")
                {
                    result1 += "\n\rشناسه حافظه يكتا مالياتي وارد نشده ";
                }
                else if (OveralSetting.First(f => f.id == 368).value == 0 || OveralSetting.First(f => f.id == 368).dis == "" || OveralSetting.First(f => f.id == 368).dis == "12345678910")
                {
                    result1 += "\n\rشناسه ملي وارد نشده";
                }
                else if (OveralSetting.First(f => f.id == 369).value == 0 || OveralSetting.First(f => f.id == 369).dis == "" || OveralSetting.First(f => f.id == 369).dis == "privatekey.txt")
                {
                    result1 += "\n\rآدرس فايل كليد خصوصي سامانه وارد نشده";
                }

                result.Add(false, result1);
                return result;
            }
            else
            {
                invoiceDTO.HafezeYekta = OveralSetting.First(f => f.id == 367).dis;

                invoiceDTO.ShenaseMeli = OveralSetting.First(f => f.id == 368).dis;

                PrivateKeyFilePath = OveralSetting.First(f => f.id == 369).dis;
            }

            string UrlApi = "https://tp.tax.gov.ir/req/api";

            // Handshake failures here are not caught and propagate out of the action.
            TaxApiService.Instance.Init(invoiceDTO.HafezeYekta, new Pkcs8SignatoryConfig(PrivateKeyFilePath), new NormalProperties(ClientType.WareHouse, ""), UrlApi);

            await TaxApiService.Instance.TaxApis.GetServerInformationAsync();

            await TaxApiService.Instance.TaxApis.RequestTokenAsync();

            var InquiryByReferenceIdAsync = await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(new List<string>() { invoiceDTO.ReferenceID });
            if (InquiryByReferenceIdAsync.First().Status == "SUCCESS")
            {
                ToolBox.RunTaskExecuteNonQuery($@"
update SM_Details set [StatusSM] = {(int)StatusSM.SuccessfulSentToSM} where [SMDetailsID] = {invoiceDTO.SMDetailsID}
");
                result1 = "اين سند با موفقيت در سامانه موديان ثبت شده است";
                result.Add(true, result1);
            }
            else if (InquiryByReferenceIdAsync.First().Status.Trim().ToLower() == "pending" || InquiryByReferenceIdAsync.First().Status.Trim().ToUpper() == "IN_PROGRESS")
            {
                result1 = "اين سند در سامانه موديان در حال بررسي است";
                result.Add(false, result1);
            }
            else
            {
                string DataMyError = "";
                if (InquiryByReferenceIdAsync != null && InquiryByReferenceIdAsync.First() != null && InquiryByReferenceIdAsync.First().Data != null)
                {
                    var DataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(InquiryByReferenceIdAsync.First().Data.ToString());
                    var Message = DataResult.error.Select(e => e.message);

                    DataMyError = string.Join("\r\n", Message);
                    result.Add(false, DataMyError);
                }
                else
                {
                    result.Add(false, "اين سند در سامانه موديان ثبت نشده است");
                }

                string UpdateRowInSMDetails = $@"
update SM_Details set [Active] = 0 where [SMDetailsID] = {invoiceDTO.SMDetailsID}
";

                ToolBox.RunTaskExecuteNonQuery(UpdateRowInSMDetails);
            }

            return result;
        }


        /// <summary>
        /// Converts a Shamsi 'yyyy/MM/dd' date and a 12-hour 'hh:mm AM' or 'hh:mm PM' time into
        /// Unix milliseconds. For AM, % 12 turns 12 into 0; for PM, 12 is added unless the text
        /// starts with '12'. Example: '08:30 PM' gives hour 20, minute 30, and '12:15 AM' gives
        /// 0:15. Seconds are ignored.
        /// </summary>
        private long ReturnDateTime(string shamsiDateString, string time12Hours, string PrivateKeyFilePath)
        {
            try
            {
                string[] timeParts = time12Hours.Split(':');
                int hour = time12Hours.EndsWith("AM") ? int.Parse(timeParts[0]) % 12 : int.Parse(timeParts[0]);
                // Only the first two characters after the colon are read, so the trailing ' AM' or
                // ' PM' is skipped.
                int minute = int.Parse(timeParts[1].Substring(0, 2));

                if (time12Hours.EndsWith("PM") && !time12Hours.StartsWith("12"))
                {
                    hour += 12;
                }


                string[] dateParts = shamsiDateString.Split('/');
                int year = int.Parse(dateParts[0]);
                int month = int.Parse(dateParts[1]);
                int day = int.Parse(dateParts[2]);

                PersianCalendar persianCalendar = new PersianCalendar();
                DateTime gregorianDateTime = persianCalendar.ToDateTime(year, month, day, hour, minute, 0, 0);

                // PersianCalendar returns an unspecified-kind DateTime, which DateTimeOffset
                // treats as local time, so the result depends on the server's time zone.
                DateTimeOffset dtoffset = new DateTimeOffset(gregorianDateTime);
                return dtoffset.ToUnixTimeMilliseconds();
            }
            catch (Exception ex)
            {
                // Logs, then rethrows, so the calling send falls into its own catch.
                SaveErrorToFile("ReturnDateTime " + ex.ToString(), PrivateKeyFilePath);
                throw;
            }
        }
        /// <summary>
        /// Same parsing as ReturnDateTime but returns the DateTime itself; the send paths pass it
        /// to GenerateTaxId.
        /// </summary>
        private DateTime ReturnDateTimeFactor(string shamsiDateString, string time12Hours, string PrivateKeyFilePath)
        {
            try
            {
                string[] timeParts = time12Hours.Split(':');
                int hour = time12Hours.EndsWith("AM") ? int.Parse(timeParts[0]) % 12 : int.Parse(timeParts[0]);
                int minute = int.Parse(timeParts[1].Substring(0, 2));

                if (time12Hours.EndsWith("PM") && !time12Hours.StartsWith("12"))
                {
                    hour += 12;
                }


                string[] dateParts = shamsiDateString.Split('/');
                int year = int.Parse(dateParts[0]);
                int month = int.Parse(dateParts[1]);
                int day = int.Parse(dateParts[2]);

                PersianCalendar persianCalendar = new PersianCalendar();
                DateTime gregorianDateTime = persianCalendar.ToDateTime(year, month, day, hour, minute, 0, 0);
                return gregorianDateTime;
            }
            catch (Exception ex)
            {
                SaveErrorToFile("ReturnDateTimeFactor " + ex.ToString(), PrivateKeyFilePath);
                throw;
            }
        }
        /// <summary>
        /// Parses a 'yyyy/MM/dd HH:mm' stamp with a 24-hour time. Parts after the minute are
        /// ignored, so both the stored HH:mm and HH:mm:ss forms parse.
        /// </summary>
        private DateTime ParseShamsiDateTime(string shamsiDateTime)
        {
            try
            {
                PersianCalendar persianCalendar = new PersianCalendar();

                string[] dateParts = shamsiDateTime.Split(' ');
                string[] datePart = dateParts[0].Split('/');
                string[] timePart = dateParts[1].Split(':');

                int year = int.Parse(datePart[0]);
                int month = int.Parse(datePart[1]);
                int day = int.Parse(datePart[2]);

                int hour = int.Parse(timePart[0]);
                int minute = int.Parse(timePart[1]);

                return persianCalendar.ToDateTime(year, month, day, hour, minute, 0, 0, 0);
            }
            catch
            {
                // On any parse failure, returns a time 301 minutes in the past, which clears both
                // the 300-minute and 180-minute cooldowns.
                return DateTime.Now.Subtract(new TimeSpan(0, 301, 0));
            }
        }

        /// <summary>
        /// Doubles each single quote for use inside a quoted SQL literal, so a'b becomes a''b; null
        /// stays null, and an interpolated null renders as empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }

    }
}
