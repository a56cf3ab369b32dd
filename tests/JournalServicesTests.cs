/*
 * Exercises TransactionManager paging, FiscalService lookups with their cache, and
 * BudgetNumberService code lookups on the example data. Each test makes a fresh TestDatabase and
 * works as its signed-in user.
 */
using System;
using System.Data;
using System.Linq;
using Welririx.CDR.BatchProcesses.Journal;
using Welririx.Core.Security;
using Welririx.Resources;
using Xunit;

namespace Welririx.CDR.BatchProcesses.Tests
{
    public class JournalServicesTests
    {
        [Fact]
        public void TransactionManager_PagesPendingTransactionsInOrderUntilNoneFollow()
        {
            new TestDatabase();
            // Pages hold two rows, so the pending transactions 1, 3, 4 and 5 come as two pages.
            // PhaseStatus tells whether more may follow.
            var manager = new TransactionManager(2);
            var user = UserSecurityService.CurrentUser;

            DataTable first = manager.GetNextTransactionBatch(user);
            Assert.Equal(JournalRunPhaseStatus.JournalRunProcessing, manager.PhaseStatus);
            DataTable last = manager.GetNextTransactionBatch(user);

            Assert.Equal(new long[] { 1, 3 }, first.Rows.Cast<DataRow>().Select(r => (long)r["TRANSACTIONNUMBER"]));
            // Amounts come back signed, and transaction 3's is negative.
            Assert.Equal(-12.5, first.Rows[1]["TRANSACTIONAMOUNT"]);
            Assert.Equal(new long[] { 4, 5 }, last.Rows.Cast<DataRow>().Select(r => (long)r["TRANSACTIONNUMBER"]));
            // The second page is the last because no pending transaction follows 5. One more call
            // then gives null.
            Assert.Equal(JournalRunPhaseStatus.NoMoreTransactions, manager.PhaseStatus);
            Assert.Null(manager.GetNextTransactionBatch(user));
        }

        [Fact]
        public void FiscalService_FindsThePeriodHoldingTheDateAndCachesIt()
        {
            var database = new TestDatabase();
            var service = new FiscalService(UserSecurityService.CurrentUser);

            service.GetYearAndPeriodForTranDate(new DateTime(2026, 1, 31), out var year, out var period);
            // Emptying the table shows that the second lookup of the same date is served from the
            // service's cache, not from the database. A date not yet seen, 2026-02-01, must query
            // the emptied table, so it throws.
            database.Rows("DELETE FROM ACCOUNTINGPERIOD");
            service.GetYearAndPeriodForTranDate(new DateTime(2026, 1, 31), out var cachedYear, out var cachedPeriod);

            Assert.Equal((2026, 1), (year, period));
            Assert.Equal((2026, 1), (cachedYear, cachedPeriod));
            var error = Assert.Throws<ApplicationException>(() => service.GetYearAndPeriodForTranDate(new DateTime(2026, 2, 1), out _, out _));
            Assert.StartsWith("No fiscal period was found for date", error.Message);
        }

        [Fact]
        public void BudgetNumberService_GivesTheKeyForATrimmedCodeAndNullForAnUnknownOne()
        {
            new TestDatabase();
            var service = new BudgetNumberService(UserSecurityService.CurrentUser);

            // The code is matched after trimming, so " CASH " finds key 20. An unknown code gives
            // a null budget number, not an exception.
            service.GetBudgetNumberForCode(" CASH ", out var cash);
            service.GetBudgetNumberForCode("REV-NONE", out var unknown);

            Assert.Equal(20, ((IBudgetNumberBase)cash).BudgetNumberKey);
            Assert.Null(unknown);
        }
    }
}
