// Stand-in for the tax administration's SDK TaxCollectData.Library and the Moadian tax system behind it,
// written from ServiceAPI.Moadian's calls only. Nothing goes on the network: the "server" lives in this process,
// signs with the configured PKCS#8 key, keeps every invoice sent for the life of the process and judges it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Dto.Transfer;

namespace TaxCollectData.Library.Business
{
    public class TaxApiService
    {
        public static TaxApiService Instance { get; } = new TaxApiService();

        public TaxApis TaxApis { get; } = new TaxApis();

        public TaxIdGenerator TaxIdGenerator { get; } = new TaxIdGenerator();

        public void Init(string memoryId, Pkcs8SignatoryConfig signatoryConfig, NormalProperties properties, string url)
        {
            TaxApis.MemoryId = memoryId;
            TaxApis.PrivateKeyPath = signatoryConfig.PrivateKeyPath;
            TaxApis.Url = url;
        }
    }

    public class TaxApis
    {
        private readonly ConcurrentDictionary<string, SentInvoice> sentInvoices = new ConcurrentDictionary<string, SentInvoice>();

        internal string MemoryId { get; set; }
        internal string PrivateKeyPath { get; set; }
        internal string Url { get; set; }

        public ServerInformation GetServerInformation()
        {
            return new ServerInformation { ServerTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
        }

        public Task<ServerInformation> GetServerInformationAsync()
        {
            return Task.FromResult(GetServerInformation());
        }

        public Task<string> RequestTokenAsync()
        {
            return Task.FromResult(Convert.ToBase64String(Sign(Encoding.UTF8.GetBytes(MemoryId + ":" + DateTimeOffset.Now.ToUnixTimeMilliseconds()))));
        }

        public Task<SendInvoicesResponse> SendInvoicesAsync(List<InvoiceDto> invoices, Dictionary<string, string> headers)
        {
            var results = new List<SentInvoiceResult>();
            foreach (var invoice in invoices)
            {
                var sent = new SentInvoice
                {
                    Uid = Guid.NewGuid().ToString(),
                    ReferenceNumber = Guid.NewGuid().ToString(),
                    MemoryId = MemoryId,
                    Signature = Sign(JsonSerializer.SerializeToUtf8Bytes(invoice))
                };
                var errors = Check(invoice);
                sent.Status = errors.Count == 0 ? "SUCCESS" : "FAILED";
                sent.Data = errors.Count == 0 ? null : JsonSerializer.Serialize(new { error = errors });
                sentInvoices[sent.ReferenceNumber] = sent;
                results.Add(new SentInvoiceResult { Uid = sent.Uid, ReferenceNumber = sent.ReferenceNumber });
            }

            return Task.FromResult(new SendInvoicesResponse { Body = new SendInvoicesBody { Result = results } });
        }

        public Task<List<InquiryResult>> InquiryByReferenceIdAsync(List<string> referenceIds)
        {
            return Task.FromResult(referenceIds.Select(id => Inquiry(sentInvoices.TryGetValue(id, out var sent) ? sent : null)).ToList());
        }

        public List<InquiryResult> InquiryByUidAndFiscalId(List<UidAndFiscalId> uidAndFiscalIds)
        {
            return uidAndFiscalIds.Select(pair => Inquiry(sentInvoices.Values.FirstOrDefault(s => s.Uid == pair.Uid && s.MemoryId == pair.FiscalId))).ToList();
        }

        private static InquiryResult Inquiry(SentInvoice sent)
        {
            return sent == null
                ? new InquiryResult { Status = "NOT_FOUND" }
                : new InquiryResult { Status = sent.Status, Data = sent.Data };
        }

        /// <summary>
        /// In this stub an invoice is judged by only three rules, and each broken rule adds one
        /// error. Every line's Sstid must have 13 digits. The tax ID must have 22 characters, start
        /// with the memory ID and end with its check digit. Tbill must equal the sum of the line
        /// Tsstam values. The real tax system validates many more fields.
        /// </summary>
        private List<InquiryError> Check(InvoiceDto invoice)
        {
            var errors = new List<InquiryError>();
            foreach (var line in invoice.Body.Where(l => l.Sstid == null || !Regex.IsMatch(l.Sstid, @"^\d{13}$")))
            {
                errors.Add(new InquiryError { code = "sstid", message = $"Product ID '{line.Sstid}' of '{line.Sstt}' is not a 13-digit product ID" });
            }

            var taxId = invoice.Header.Taxid ?? string.Empty;
            if (taxId.Length != 22 || !taxId.StartsWith(MemoryId ?? string.Empty) || TaxIdGenerator.CheckDigit(taxId.Substring(0, 21)) != taxId[21])
            {
                errors.Add(new InquiryError { code = "taxid", message = $"Tax ID '{taxId}' is not valid for memory ID '{MemoryId}'" });
            }

            if (invoice.Header.Tbill != invoice.Body.Sum(l => l.Tsstam.GetValueOrDefault()))
            {
                errors.Add(new InquiryError { code = "tbill", message = $"Invoice total {invoice.Header.Tbill} is not the sum of its lines" });
            }

            return errors;
        }

        private byte[] Sign(byte[] data)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(File.ReadAllText(PrivateKeyPath));
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private class SentInvoice
        {
            public string Uid { get; set; }
            public string ReferenceNumber { get; set; }
            public string MemoryId { get; set; }
            public byte[] Signature { get; set; }
            public string Status { get; set; }
            public string Data { get; set; }
        }

        private class InquiryError
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }

    public class TaxIdGenerator
    {
        private static readonly int[] Permutation = { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 };

        public string GenerateTaxId(string memoryId, long serial, DateTime date)
        {
            var taxId = memoryId + (date.Date - DateTime.UnixEpoch).Days.ToString("X5") + serial.ToString("X10");
            return taxId + CheckDigit(taxId);
        }

        // Verhoeff check digit over the text, each letter taken as its character code.
        internal static char CheckDigit(string text)
        {
            var digits = string.Concat(text.Select(c => char.IsDigit(c) ? c.ToString() : ((int)c).ToString()));
            int check = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = digits[digits.Length - 1 - i] - '0';
                for (int n = 0; n < (i + 1) % 8; n++)
                {
                    digit = Permutation[digit];
                }

                check = check < 5
                    ? (digit < 5 ? (check + digit) % 5 : 5 + (check + digit) % 5)
                    : (digit < 5 ? 5 + (check - digit + 5) % 5 : (check - digit + 5) % 5);
            }

            return (char)('0' + (check < 5 ? (5 - check) % 5 : check));
        }
    }
}
