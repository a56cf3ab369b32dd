#region Using Directives

using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.Generation.Context;
using System.Collections.Generic;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources;

#endregion

namespace Welririx.CDR.BatchProcesses.Journal
{
    /// <summary>
    /// A context for Journal processing. It handles data that the tasks will require.
    /// </summary>
    public class JournalsContext : DefaultGenerationContext<JournalsContext>
    {
        #region Fields

        private DataTable _transactions;
        /// <summary>
        /// Readonly and never assigned in either constructor, so this stays null.
        /// </summary>
        private readonly HashSet<string> _budgetNumbers;
        /// <summary>
        /// One row per journal setup: column 0 the credit budget number formula, 1 the debit
        /// formula, 2 the fee transaction type, as filled by JournalsGenerator.GetJournalSetups.
        /// </summary>
        private readonly object[,] _journalSetups;
        private IFiscalService _fiscalService;
        private IBudgetNumberService _budgetNumberService;
        /// <summary>
        /// Shared with the generator and with every cloned context, so batch paging state is common
        /// to all workers.
        /// </summary>
        private TransactionManager _transactionManager;
        private IInsertSqlBuilder _builder;
        
        #endregion


      #region Properties

        /// <summary>
        /// Gets or sets the transactions.
        /// </summary>
        /// <value>The transactions.</value>
        public DataTable Transactions
        {
            get { return _transactions; }
            // Internal so the generator can attach a batch to each cloned context after DeepClone
            // clears it.
            internal set { _transactions = value; }
        }

        /// <summary>
        /// Gets the budget numbers.
        /// </summary>
        /// <value>The budget numbers.</value>
        public HashSet<string> BudgetNumbers
        {
            get { return _budgetNumbers; }
        }

        /// <summary>
        /// Gets the journal setups.
        /// </summary>
        /// <value>The journal setups.</value>
        public object[,] JournalSetups
        {
            get
            {
                return _journalSetups;
            }
        }

        /// <summary>
        /// Gets the fiscal service.
        /// </summary>
        /// <value>The fiscal service.</value>
        public IFiscalService FiscalService
        {
            get { return _fiscalService; }
            private set { _fiscalService = value; }
        }

        /// <summary>
        /// Gets the budget number service.
        /// </summary>
        /// <value>The budget number service.</value>
        public IBudgetNumberService BudgetNumberService
        {
            get { return _budgetNumberService; }
            private set { _budgetNumberService = value; }
        }

        /// <summary>
        /// Gets the transaction manager.
        /// </summary>
        /// <value>The transaction manager.</value>
        public TransactionManager TransactionManager
        {
            get { return _transactionManager; }
            private set { _transactionManager = value; }
        }

        /// <summary>
        /// Gets the builder.
        /// </summary>
        /// <value>The builder.</value>
        public IInsertSqlBuilder Builder
        {
            get
            {
                // Created lazily on first use and then reused for every execution through this
                // context; there is no lock around creation.
                if (_builder == null)
                {
                    _builder = User.UsersDefaultProvider.SqlBuilder.CreateInsertBuilder<IJournal>();
                    // With BindIdentity off the insert does not bind identity values back onto the
                    // inserted rows.
                    _builder.BindIdentity = false;
                    // Attached only once, when the builder is first created, so the handler is
                    // never added twice.
                    Builder.AfterExecution += delegate(object source, SqlBuilderExecutionResultArgs args)
                    {
                        // Failed journal rows are enumerated but nothing is done with them, so
                        // insert failures reach the caller only through the execution Result.
                        foreach (AssociatedObjectResult<DataRow> failedJournal in args.GetResultFailures<DataRow>())
                        {
                        }
                    };
                }
                return _builder;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalsContext"/> class.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="transactions">The transactions.</param>
        /// <param name="journalSetups">The journal setups.</param>
        /// <param name="fiscalService">The fiscal service.</param>
        /// <param name="budgetNumberService">The budget number service.</param>
        /// <param name="transactionManager">The transaction manager.</param>
        public JournalsContext(IAccessUser user,
                                DataTable transactions,
                                object[,] journalSetups,
                                IFiscalService fiscalService,
                                IBudgetNumberService budgetNumberService,
                                TransactionManager transactionManager)
            : base(user)
        {
            // The generator passes null here; each task's batch is set later through the
            // Transactions setter.
            _transactions = transactions;
            _journalSetups = journalSetups;
            FiscalService = fiscalService;
            BudgetNumberService = budgetNumberService;
            TransactionManager = transactionManager;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalsContext"/> class.
        /// </summary>
        public JournalsContext()
            : base()
        {
        }
        #endregion
        
        #region ILoggableGenerationContext Members
        
        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="res">The res.</param>
        /// <param name="source">The source.</param>
        public void LogException(Result res, object source)
        {
            // Publishes to the batch process log and does not throw, so callers carry on after
            // logging.
            CdrBatchProcessLog.Publish(source, res);
        }
        #endregion

        #region IGenerationContext Members
        /// <summary>
        /// Deep Copy
        /// </summary>
        /// <param name="clone"></param>
        protected override void DeepClone(JournalsContext clone)
        {
            // A clone starts with no transactions so it never shares the batch of the context it
            // was copied from; other references, the services included, stay shared.
            clone._transactions = null;
        }
        #endregion
    }
}
