#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Welririx.CDR.Facilities;
using Welririx.CDR.BatchProcesses.JournalsRun.Tasks;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Core.Data;
using Welririx.Core.Security;
using Welririx.Resources;

#endregion

namespace Welririx.CDR.BatchProcesses.Journal
{
    /// <summary>
    /// The journal generator class. This is where journals are generated.
    /// </summary>
    public class JournalsGenerator : WelririxGenerator<JournalsContext>
    {
        #region Fields

        private readonly object _sync = new object();
        private PagerService _pagerService;
        private int _accountTranJournalCount;
        private object[,] _journalSetups;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a generator given a batch size and an upper limit of the number of tasks
        /// to execute.
        /// </summary>
        /// <param name="batchSize">The number of transactions to process in every batch (task).</param>
        /// <param name="numberOfWorkers">The maximum number of tasks to execute.</param>
        public JournalsGenerator(int batchSize, short numberOfWorkers)
            : base(numberOfWorkers)
        {
            // batchSize sets how many transactions each GetNextTransactionBatch call returns,
            // which is how many a single task handles.
            TransactionManager = new TransactionManager(batchSize);
            // Each service gets its own access user from GetAccessUser, which is a clone when
            // RequiresCloning is set.
            FiscalService = new FiscalService(GetAccessUser());
            BudgetNumberService = new BudgetNumberService(GetAccessUser());
            // Reading JournalSetups here loads the setups once, before any task is created, using
            // DefaultContext.User: a context of the current user stands until the full one is assigned.
            DefaultContext = new JournalsContext();
            DefaultContext = new JournalsContext(Welririx.Core.Security.UserSecurityService.CurrentUser, null, JournalSetups,
                FiscalService, BudgetNumberService, TransactionManager);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the journal setups.
        /// </summary>
        /// <value>The journal setups.</value>
        public object[,] JournalSetups
        {
            get {
                // An empty array counts as not loaded, so a setup table with no rows is queried
                // again on every read.
                if (_journalSetups == null || _journalSetups.Length == 0)
                {
                    GetJournalSetups(DefaultContext.User);
                }
                return _journalSetups;
            }
        }

        /// <summary>
        /// Gets the fiscal service.
        /// </summary>
        /// <value>The fiscal service.</value>
        public IFiscalService FiscalService
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the budget number service.
        /// </summary>
        /// <value>The budget number service.</value>
        public IBudgetNumberService BudgetNumberService
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the transaction manager.
        /// </summary>
        /// <value>The transaction manager.</value>
        public TransactionManager TransactionManager
        {
            get;
            private set;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Get tasks to enqueue.
        /// </summary>
        /// <param name="stage">The stage.</param>
        /// <returns>List of tasks to enqueue.</returns>
        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            // Returning null stops further tasks once any invocation has failed.
            if (LastInvocationResult.HasFailed)
                return null;
            
            if (TransactionManager.PhaseStatus != JournalRunPhaseStatus.NoMoreTransactions)
            {
                WelririxContextTask task = new CreateJournalsTask();
                JournalsContext context = CreateContext();
                // Each call advances the shared TransactionManager; an empty or null batch means
                // no task is queued this time.
                DataTable transactions = TransactionManager.GetNextTransactionBatch(context.User);
                
                if (transactions != null && transactions.Rows.Count > 0)
                {
                    List<IBatchTask> tasksToEnqueue = new List<IBatchTask>();
                    context.Transactions = transactions;
                    task.Context = context;
                    tasksToEnqueue.Add(task);
                    return tasksToEnqueue;
                }
            }
            return null;
        }

        /// <summary>
        /// Executes populated builders until there are no more left.
        /// </summary>
        /// <param name="batchId">The batch identifier used in the log messages.</param>
        /// <param name="builders">The builders to execute.</param>
        /// <returns>A value indicating whether the Journal business and transaction data was saved successfully.</returns>
        private Result ExecuteBuilders(long batchId, IEnumerable<TableInfoSqlBuilder> builders)
        {
            // Commits or rolls back all builders as one database transaction through the first
            // builder's provider, so every builder must share that provider.
            Result r = Result.Success;
            int executionCount = builders.Count();

            CdrBatchProcessLog.Publish(this, "Executing " + executionCount + " builder(s)");

            // With no builders nothing is opened and Success is returned.
            if (builders.Count() > 0)
            {
                r += builders.First().Provider.BeginTransaction("JournalsGenerator.Execute");
                if (r.IsSuccess)
                {
                    int result = 0;
                    for (int i = 0; i < executionCount; i++)
                    {
                        int executionNumber = i + 1;
                        string executionMessage = " builder execution for batch " + batchId + " (" + executionNumber + " of " + executionCount + ")";
                        // ElementAt re-enumerates the sequence on each pass, so builders should be
                        // a materialised list, as OnAfterTaskInvoked passes.
                        TableInfoSqlBuilder builder = builders.ElementAt(i);

                        CdrBatchProcessLog.Publish(this, "Beginning " + executionMessage);
                        r += builder.Execute(false, ref result);
                        // Values are cleared even after a failure, so a rolled back batch is not
                        // sent again by a reused builder.
                        builder.ClearValues();
                        CdrBatchProcessLog.Publish(this, "Completed " + executionMessage);

                        // Stops at the first failure so later builders do not run inside a
                        // transaction that will be rolled back.
                        if (r.HasFailed)
                        {
                            break;
                        }
                    }
                }

                // Also reached when BeginTransaction failed, in which case Rollback is still
                // called.
                if (r.HasFailed)
                {
                    r += builders.First().Provider.Rollback("JournalsGenerator.Execute");
                }
                else
                {
                    r += builders.First().Provider.Commit("JournalsGenerator.Execute");
                }
            }

            return r;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Handle the task that was just invoked.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The worker event arguments.</param>
        protected override void OnAfterTaskInvoked(object source, WorkerEventArgs e)
        {
            CreateJournalsTask task = e.Task as CreateJournalsTask;

            // Journal generation has finished. Now create the transactions that need to be updated;
            // a failed task staged no journals, so its transactions keep NEEDSJOURNAL.
            if (task != null && task.LastInvocationResult.IsSuccess && task.Journals.Count > 0)
            {
                IEnumerable<IJournal> journals = task.Journals.Cast<IJournal>();
                int journalCount = journals.Count();
                if (journalCount > 0)
                {
                    // The highest transaction number in the batch labels the log messages; it is
                    // not a stored batch identifier.
                    long maxBatchId = journals.Max(x => x.TransactionNumber);
                    IList<ITableInfoSqlBuilder> builders = new List<ITableInfoSqlBuilder>(2);
                    IUpdateSqlBuilder transactionBuilder = CreateTransactionBuilderForJournal(journals, task.Context);

                    // Journal inserts run before the NEEDSJOURNAL updates, so both commit or roll
                    // back together and a transaction is never cleared without its journal.
                    builders.Add(task.Context.Builder);
                    builders.Add(transactionBuilder);

                    // Assert turns a failed or rolled back save into a failure of this task.
                    ExecuteBuilders(maxBatchId, builders.Cast<TableInfoSqlBuilder>()).Assert();

                    // Interlocked because tasks finish on parallel workers.
                    Interlocked.Add(ref _accountTranJournalCount, journalCount);
                }

            }
            base.OnAfterTaskInvoked(source, e);
        }

        /// <summary>
        /// Creates a builder for updating the transactions of the given journals.
        /// </summary>
        /// <param name="journals">The journals containing transaction data.</param>
        /// <param name="context">The context.</param>
        /// <returns>The update builder.</returns>
        private static IUpdateSqlBuilder CreateTransactionBuilderForJournal(IEnumerable<IJournal> journals, JournalsContext context)
        {
            IUpdateSqlBuilder transactionBuilder = context.User.UsersDefaultProvider.SqlBuilder.CreateUpdateBuilder<IFeeTransaction>();

            foreach (IJournal journal in journals)
            {
                // The flag is set to SQL null, not false; transactions are matched by their
                // APTRNNO in the where clause.
                transactionBuilder.SetLiteralValueFor("NEEDSJOURNAL", "null");
                transactionBuilder.Where.SetValueFor("APTRNNO", journal.TransactionNumber, typeof(int), false);
            }
            return transactionBuilder;
        }

        /// <summary>
        /// Gets the access user.
        /// </summary>
        /// <returns>User.</returns>
        private IAccessUser GetAccessUser()
        {
            if (RequiresCloning)
            {
                // A cloned provider gives each service its own connection instead of sharing the
                // current user's.
                CDBProvider provider = (CDBProvider)UserSecurityService.CurrentUser.UsersDefaultProvider.Clone();
                return WelririxUtilities.CreateAccessUser(provider, UserSecurityService.CurrentUser.UserName);
            }

            return UserSecurityService.CurrentUser;
        }

        /// <summary>
        /// Generate...
        /// </summary>
        public override void Generate()
        {
            try
            {
                CdrBatchProcessLog.Publish(this.ToString(), "__________________________________________________________________________________________________________");
                CdrBatchProcessLog.Publish(this.ToString(), " Journal Run process started  at: " + DateTime.Now);
                CdrBatchProcessLog.Publish(this.ToString(), "Starting pools for the process...");

                base.Generate();
                CdrBatchProcessLog.Publish(this.ToString(), "Journal Run process finished.");

            }
            catch (Exception ex)
            {
                Result res = new Result(0L, ResultSeverity.Error, ex);
                throw new ResultException(res);
            }
            finally
            {
                // Batch flags are reset whether the run succeeds or throws.
                DefaultContext.User.BatchFlags = Welririx.Core.Business.ComponentBatchFlags.None;
            }
        }

        /// <summary>
        /// Gets the journal setups.
        /// </summary>
        /// <param name="user">The user.</param>
        private void GetJournalSetups(IAccessUser user)
        {
            Result res = Result.Success;
            IJournalSetupCollection journalSetupCollection = ServerApplication.NewReadOnlyComponent<IJournalSetupCollection>(user);
            if (journalSetupCollection != null)
            {
                // MaxRecords of 0 is set so the load is not capped and every setup row is read.
                journalSetupCollection.MaxRecords = 0;
                res = journalSetupCollection.Load();
                if (res.IsSuccess && !res.IsNoDataFound)
                {
                    _journalSetups = new object[journalSetupCollection.Count,3];
                    for (int i = 0; i < journalSetupCollection.Count; i++)
                    {
                        IJournalSetup item = (IJournalSetup) journalSetupCollection[i];
                        _journalSetups[i,0] = item.CreditBudgetNumberFormula;
                        // Each formula's Event is loaded up front, before parallel tasks read the
                        // shared setup array.
                        item.CreditBudgetNumberFormula.Event.Load();
                        _journalSetups[i,1] = item.DebitBudgetNumberFormula;
                        item.DebitBudgetNumberFormula.Event.Load();
                        _journalSetups[i,2] = item.FeeTransactionType;
                    }
                }
                else
                {
                    // Failure is only logged; _journalSetups stays null and the next JournalSetups
                    // read tries the load again.
                    DefaultContext.LogException(res, "Failed when loading JournalSetupCollection records. Make sure Journal Formulas are setup.");
                }
            }
        }
        #endregion
    }
}
