using System;
using System.Globalization;
using System.Threading.Tasks;
using ServiceAPI.Moadian.Helpers;
using Xunit;

namespace ServiceAPI.Moadian.Tests
{
    // One class, so that the tests that share the database and the tax system stand-in never run in parallel.
    public class SendInvoiceToSMTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public SendInvoiceToSMTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task SendInvoiceToSM_sends_a_new_cash_invoice_and_records_it()
        {
            var (ok, message) = await service.Post("SendInvoiceToSM", new { Shfacfo = 1, StatusFactor = 1, RandomSerialNumber = "0", TaxID = "--", Naghd = true, UserID = 5 });

            Assert.True(ok, message);
            var invoice = await service.Row("select TaxID, ReferenceID, StatusOfSendingTaxesInt, SendDateAndTimeOnFactor from sailfact where shfacfo = 1");
            Assert.Equal(22, ((string)invoice.TaxID).Length);
            Assert.StartsWith(ServiceFixture.MemoryId, (string)invoice.TaxID);
            Assert.Equal(1, (int)invoice.StatusOfSendingTaxesInt);
            // The expected value is the Unix milliseconds of 00:30 on 15/9/1405 in the Persian
            // calendar. ToDateTime gives an unspecified-kind DateTime, so DateTimeOffset applies
            // the local zone's offset.
            Assert.Equal(new DateTimeOffset(new PersianCalendar().ToDateTime(1405, 9, 15, 0, 30, 0, 0)).ToUnixTimeMilliseconds().ToString(), (string)invoice.SendDateAndTimeOnFactor);
            var details = await service.Row("select TaxID, ReferenceID, StatusSM, KindSM from SM_Details where Shfacfo = 1");
            Assert.Equal((string)invoice.TaxID, (string)details.TaxID);
            Assert.Equal((string)invoice.ReferenceID, (string)details.ReferenceID);
            Assert.Equal(1, (int)details.StatusSM);
            // KindSM 1 marks a new invoice; the return tests read the row with KindSM 4.
            Assert.Equal(1, (int)details.KindSM);
            // The send leaves exactly one activity row with ActionID 355 for UserID 5, and the
            // next line checks that its comment names the generated tax ID.
            Assert.Equal(1, (int)(await service.Row("select count(*) as n from UserActivities where GhabzNumber = 1 and ActionID = 355 and UserID = 5")).n);
            Assert.Contains($"## TaxID : {invoice.TaxID} ##", (string)(await service.Row("select Comment from UserActivities where GhabzNumber = 1 and ActionID = 355 and UserID = 5")).Comment);
        }

        [Fact]
        public async Task SendBargashtiToSM_sends_the_return_of_a_sent_invoice()
        {
            // Return is a Lazy task, so this test and the check test below await one shared send
            // of the return rather than posting it twice.
            var (ok, message) = await service.Return.Value;

            Assert.True(ok, message);
            var details = await service.Row("select StatusSM, ShBackSanad, TaxIDReference from SM_Details where Shfacfo = 3 and KindSM = 4");
            Assert.Equal(1, (int)details.StatusSM);
            // ShBackSanad and TaxIDReference must equal the ShSanadBargashti 7 and the TaxID that
            // the fixture posts with the return.
            Assert.Equal(7, (int)details.ShBackSanad);
            Assert.Equal("A1B2C3050C2000000001A0", (string)details.TaxIDReference);
        }

        [Fact]
        public async Task CheckInvoiceForSendingToSM_answers_the_tax_systems_error_and_makes_the_invoice_ready_to_send_again()
        {
            var (sent, _) = await service.Post("SendInvoiceToSM", new { Shfacfo = 2, StatusFactor = 1, RandomSerialNumber = "0", TaxID = "--", Naghd = true, UserID = 5 });
            // The failed send of invoice 2 leaves sailfact status -1 and a ReferenceID, which the
            // check below inquires by.
            Assert.False(sent);
            var invoice = await service.Row("select ReferenceID, StatusOfSendingTaxesInt from sailfact where shfacfo = 2");
            Assert.Equal(-1, (int)invoice.StatusOfSendingTaxesInt);
            var details = await service.Row("select SMDetailsID from SM_Details where Shfacfo = 2");

            var (ok, message) = await service.Post("CheckInvoiceForSendingToSM", new { Shfacfo = 2, ReferenceID = (string)invoice.ReferenceID, SMDetailsID = (int)details.SMDetailsID });

            Assert.False(ok);
            Assert.Contains("'Bread' is not a 13-digit product ID", message);
            // After the rejected check, status 0 and an inactive SM_Details row leave the invoice
            // ready for a fresh send.
            Assert.Equal(0, (int)(await service.Row("select StatusOfSendingTaxesInt from sailfact where shfacfo = 2")).StatusOfSendingTaxesInt);
            Assert.Equal(0, (int)(await service.Row($"select Active from SM_Details where SMDetailsID = {details.SMDetailsID}")).Active);
        }

        [Fact]
        public async Task CheckForSendingToSM_finds_the_sent_return_and_marks_it_sent()
        {
            Assert.True((await service.Return.Value).Item1);
            var details = await service.Row("select SMDetailsID, ReferenceID from SM_Details where Shfacfo = 3 and KindSM = 4");
            // The return already left StatusSM 1. Setting it back to 0 makes the final assertion
            // show that the check itself marks the row as sent.
            ToolBox.RunTaskExecuteNonQuery($"update SM_Details set StatusSM = 0 where SMDetailsID = {details.SMDetailsID}");

            var (ok, message) = await service.Post("CheckForSendingToSM", new { Shfacfo = 3, ReferenceID = (string)details.ReferenceID, SMDetailsID = (int)details.SMDetailsID });

            Assert.True(ok, message);
            Assert.Equal(1, (int)(await service.Row($"select StatusSM from SM_Details where SMDetailsID = {details.SMDetailsID}")).StatusSM);
        }

        [Fact]
        public async Task A_service_whose_settings_still_hold_the_placeholders_names_the_missing_memory_id()
        {
            // Setting 367 holds the fixture's MemoryId. Here it gets another ID with value 0, and
            // finally restores MemoryId so later tests in the shared database see it again.
            service.Setting(367, "A12B34", 0);
            try
            {
                var (ok, message) = await service.Post("SendInvoiceToSM", new { Shfacfo = 4, StatusFactor = 1, RandomSerialNumber = "0", TaxID = "--", Naghd = true });

                Assert.False(ok);
                Assert.Contains("شناسه حافظه يكتا مالياتي وارد نشده", message);
            }
            finally
            {
                service.Setting(367, ServiceFixture.MemoryId);
            }
        }

        [Fact]
        public async Task An_invoice_already_sent_is_not_sent_again_as_new()
        {
            // Invoice 3 is the already-sent invoice that the return tests build on, so a new send
            // of it is refused.
            var (ok, message) = await service.Post("SendInvoiceToSM", new { Shfacfo = 3, StatusFactor = 1, RandomSerialNumber = "0", TaxID = "--", Naghd = true });

            Assert.False(ok);
            Assert.Equal("اين فاكتور قبلا به سامانه موديان ارسال شده است", message);
        }

        [Fact]
        public async Task A_check_without_a_reference_id_answers_that_the_invoice_was_not_sent()
        {
            var (ok, message) = await service.Post("CheckInvoiceForSendingToSM", new { Shfacfo = 1, ReferenceID = "--" });

            Assert.False(ok);
            Assert.Equal("اين فاكتور به سامانه ارسال نشده است", message);
        }

        [Fact]
        public async Task A_send_without_the_private_key_file_is_recorded_as_an_error()
        {
            service.Setting(369, service.KeyPath + ".missing");
            try
            {
                var (ok, message) = await service.Post("SendInvoiceToSM", new { Shfacfo = 4, StatusFactor = 1, RandomSerialNumber = "0", TaxID = "--", Naghd = true, UserID = 5 });

                Assert.False(ok);
                Assert.Contains("ممكن است فاكتور در سامانه موديان ثبت شده باشد", message);
                var details = await service.Row("select StatusSM, TaxID from SM_Details where Shfacfo = 4");
                Assert.Equal(2, (int)details.StatusSM);
                Assert.StartsWith(ServiceFixture.MemoryId, (string)details.TaxID);
            }
            finally
            {
                service.Setting(369, service.KeyPath);
            }
        }
    }
}
