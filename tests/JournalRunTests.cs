/*
 * Runs JournalsGenerator against the example data and checks the JOURNAL rows, the NEEDSJOURNAL
 * flags and the run log. One test runs to the end; the other applies a change that makes
 * transaction 3 fail. A successful run journals every pending transaction and clears its flag. A
 * failing run leaves no journals and no flag cleared.
 */
using Welririx.CDR.BatchProcesses.Journal;
using Xunit;

namespace Welririx.CDR.BatchProcesses.Tests
{
    public class JournalRunTests
    {
        /// <summary>
        /// TestDatabase.Rows joins these columns with '|'. Each expected string therefore lists a
        /// journal's number, date, fiscal year, period, amount, user, origin code, then its credit
        /// and debit budget number keys.
        /// </summary>
        private const string Journals = "SELECT TRANSACTIONNUMBER, TRANSACTIONDTTM, FISCALYEAR, ACCOUNTINGPERIOD, AMOUNT, " +
            "TRANSACTIONBY, ORIGIN, CREDITBUDGETNUMBERKEY, DEBITBUDGETNUMBERKEY FROM JOURNAL ORDER BY TRANSACTIONNUMBER";

        [Fact]
        public void Generate_JournalsEveryPendingTransactionAndClearsItsFlag()
        {
            var database = new TestDatabase();
            var generator = new JournalsGenerator(2, 2);

            generator.Generate();

            Assert.True(generator.LastInvocationResult.IsSuccess, generator.LastInvocationResult.ToString());
            // Transaction 2 is not pending, so it gets no journal, and dates from 2026-02-01 fall
            // in period 2. Transaction 3, which the manager gives as -12.5, is journalled as 12.5.
            // Its credit and debit keys are the other way round from transaction 1.
            Assert.Equal(new[]
            {
                "1|2026-01-05 09:30:00|2026|1|120|clerk|C|10|20",
                "3|2026-01-31 16:45:00|2026|1|12.5|clerk|C|20|10",
                "4|2026-02-01 08:00:00|2026|2|45.25|runner|C|11|20",
                "5|2026-02-28 23:59:00|2026|2|30|cashier|C|20|11",
            }, database.Rows(Journals));
            Assert.Empty(database.Rows("SELECT APTRNNO FROM APTRN WHERE NEEDSJOURNAL IS NOT NULL"));
            var log = TestDatabase.RunLog();
            Assert.Contains("Journal Run process started", log);
            Assert.Contains("Journal Run process finished.", log);
        }

        /// <summary>
        /// Each case changes only transaction 3. The first gives it a FINE fee, whose debit code
        /// REV-FINE has no budget number. The second makes it a Payment, for which no credit and
        /// debit handlers are found. The third moves it to a date with no accounting period.
        /// </summary>
        [Theory]
        [InlineData("INSERT INTO FEETYPE VALUES (3, 'FINE'); INSERT INTO FEETYPEVERSION VALUES (3, 3); " +
            "INSERT INTO FEE VALUES (3, 3); UPDATE APTRN SET FEEKEY = 3 WHERE APTRNNO = 3;",
            "ValidateBudgetNumberCode failed for DebitBudgetNumberCode -'REV-FINE', for AccountTransaction - 3")]
        [InlineData("UPDATE APTRN SET TRNTYPE = 'Payment' WHERE APTRNNO = 3;",
            "no credit and/or debit event handlers were found")]
        [InlineData("UPDATE APTRN SET TRNDTTM = '2025-12-31 10:00:00' WHERE APTRNNO = 3;",
            "No fiscal period was found for date")]
        public void Generate_FailsAndKeepsAPageThatFailsPartWayUnjournalled(string changes, string message)
        {
            var database = new TestDatabase(changes);
            // Transaction 3 follows transaction 1 in the pending order, so the run fails after
            // transaction 1 has been handled. The assertions below show that transaction 1's
            // journal is not kept and that no later transaction is journalled either.
            var generator = new JournalsGenerator(2, 1);

            generator.Generate();

            Assert.True(generator.LastInvocationResult.HasFailed);
            Assert.Contains(message, TestDatabase.RunLog());
            Assert.Empty(database.Rows(Journals));
            // Every flag stays set, transaction 1's included.
            Assert.Equal(new[] { "1", "3", "4", "5" }, database.Rows("SELECT APTRNNO FROM APTRN WHERE NEEDSJOURNAL IS NOT NULL"));
        }
    }
}
