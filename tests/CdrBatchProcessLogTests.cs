/*
 * Checks that each Publish overload of CdrBatchProcessLog writes its line to the run log, and that
 * each Save call stores one USEREXCEPTION row. Each test first makes a TestDatabase, which signs
 * in the user that NewComponent and Save are given.
 */
using System;
using System.Text;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Security;
using Welririx.Resources;
using Xunit;

namespace Welririx.CDR.BatchProcesses.Tests
{
    public class CdrBatchProcessLogTests
    {
        [Fact]
        public void Publish_AppendsEveryOverloadToTheRunLog()
        {
            new TestDatabase();
            // The run log folder is shared by every test in the process. A fresh marker ties each
            // assertion to the lines written here, not to lines that other tests wrote.
            var marker = Guid.NewGuid().ToString("N");
            var journal = ServerApplication.NewComponent<IJournal>(UserSecurityService.CurrentUser);
            journal.TransactionNumber = 42;

            CdrBatchProcessLog.Publish(journal, "component " + marker);
            CdrBatchProcessLog.Publish(new StringBuilder("source"), new Result(7L, ResultSeverity.Error, "result " + marker));
            CdrBatchProcessLog.Publish("Caller", new Result(8L, ResultSeverity.Warning, "caller result " + marker));
            CdrBatchProcessLog.Publish("Caller", "text " + marker);

            var log = TestDatabase.RunLog();
            // A component source is named by its MonikerName, here "Journal 42". A Result is
            // written as severity, number and text, as in "Error 7: result".
            Assert.Contains(" <Journal 42>: component " + marker, log);
            Assert.Contains(" <source>: Error 7: result " + marker, log);
            Assert.Contains(" <Caller>: Warning 8: caller result " + marker, log);
            Assert.Contains(" <Caller>: text " + marker, log);
        }

        [Fact]
        public void Save_StoresOneUserExceptionPerCall()
        {
            var database = new TestDatabase();
            var user = UserSecurityService.CurrentUser;
            var journal = ServerApplication.NewComponent<IJournal>(user);
            journal.TransactionNumber = 3;
            var failure = new Result(5L, ResultSeverity.Error, "no budget");

            // Each call adds one row. A string description is kept as given, and a Result becomes
            // "Error 5: no budget". The object name comes from the component's MonikerName, from
            // the number 17 or from the given string.
            Assert.True(CdrBatchProcessLog.Save(1, "described", journal, 9, user, UserExceptionProcessType.JournalRun, 4).IsSuccess);
            Assert.True(CdrBatchProcessLog.Save(2, failure, 17, 9, user, UserExceptionProcessType.JournalRun, 4).IsSuccess);
            Assert.True(CdrBatchProcessLog.Save(3, failure, "named", 9, user, UserExceptionProcessType.None, 0).IsSuccess);

            // USERNAME is "runner", the user that TestDatabase signs in. PROCESSTYPE holds the
            // enum member's name, and the last call passes None and a schedule key of 0.
            Assert.Equal(new[]
            {
                "1|described|Journal 3|9|runner|JournalRun|4",
                "2|Error 5: no budget|17|9|runner|JournalRun|4",
                "3|Error 5: no budget|named|9|runner|None|0",
            }, database.Rows("SELECT ACCOUNTKEY, DESCRIPTION, OBJECTNAME, PROCESSKEY, USERNAME, PROCESSTYPE, SCHEDULEKEY " +
                "FROM USEREXCEPTION ORDER BY USEREXCEPTIONKEY"));
        }
    }
}
