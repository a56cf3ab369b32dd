// Stand-in for the product's business components (Welririx.Resources, Welririx.CDR): each loads what its
// members need from the CDR tables of db/cdr.sql, on the provider of the user it was made for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.CDR
{
    /// <summary>
    /// A fee transaction of CDR.APTRN.
    /// </summary>
    public interface IFeeTransaction : IComponent
    {
        int TransactionNumber { get; set; }

        Welririx.Resources.Fee Fee { get; }

        /// <summary>
        /// Loads the transaction by TransactionNumber with its fee; no data when none has it.
        /// </summary>
        Result LoadByKey();
    }
}

namespace Welririx.CDR.Facilities
{
    /// <summary>
    /// The paging facility of the CDR processes.
    /// </summary>
    public class PagerService
    {
    }
}

namespace Welririx.Resources
{
    #region Enumerations

    /// <summary>
    /// The fee transaction types that APTRN.TRNTYPE holds; an unknown type maps to Unknown.
    /// </summary>
    public enum CDRFeeTransactionType
    {
        Unknown = 0,
        Charge = 1,
        Payment = 2,
        Refund = 3,
    }

    /// <summary>
    /// Where a journal comes from; the value is the code that JOURNAL.ORIGIN stores.
    /// </summary>
    public enum JournalOrigin
    {
        CDR = 'C',
    }

    #endregion

    #region Interfaces

    public interface IJournal : IComponent
    {
        long TransactionNumber { get; set; }
        DateTime TransactionDateTime { get; set; }
        int FiscalYear { get; set; }
        int AccountingPeriod { get; set; }
        string TransactionBy { get; set; }
        decimal Amount { get; set; }
        JournalOrigin Origin { get; set; }
        IBudgetNumber CreditBudgetNumber { get; set; }
        IBudgetNumber DebitBudgetNumber { get; set; }
        string Description { get; set; }
        ComponentBatchFlags BatchFlags { get; set; }
    }

    public interface IJournalCollection : IComponent, IEnumerable
    {
        int Count { get; }

        Result Add(IJournal journal);
    }

    public interface IBudgetNumberBase
    {
        int BudgetNumberKey { get; }
    }

    public interface IBudgetNumber : IComponent
    {
        string Code { get; set; }

        /// <summary>
        /// Finds the budget number by Code; no data when none has it.
        /// </summary>
        Result LoadByID();
    }

    public interface IAccountingPeriodCollection : IComponent
    {
        /// <summary>
        /// The fiscal year and period whose dates hold the date, both ends included; zeros when none.
        /// </summary>
        Result GetFiscalYearAndAccountPeriod(DateTime date, out int fiscalYear, out int accountingPeriod);
    }

    public interface IEventHandler
    {
        int HandlerKey { get; }
        string HandlerDisplayName { get; }
        BusinessEvent Event { get; }
    }

    public interface IJournalSetup
    {
        IEventHandler CreditBudgetNumberFormula { get; }
        IEventHandler DebitBudgetNumberFormula { get; }
        CDRFeeTransactionType FeeTransactionType { get; }
    }

    public interface IJournalSetupCollection : IComponent
    {
        /// <summary>
        /// The most setups Load reads; 0 reads all.
        /// </summary>
        int MaxRecords { get; set; }
        int Count { get; }
        IJournalSetup this[int index] { get; }
        Result Load();
    }

    #endregion

    #region Components

    /// <summary>
    /// A component made for a user, loading on that user's provider.
    /// </summary>
    public abstract class Component : IComponent
    {
        protected Component(IAccessUser user)
        {
            User = user;
        }

        protected IAccessUser User { get; }

        public virtual string MonikerName => GetType().Name;

        protected DataTable Query(string sql, params (string, object)[] values) => User.UsersDefaultProvider.Query(sql, values);

        protected static Result NoData(string what) => new Result(0L, ResultSeverity.NoDataFound, what + " was not found");
    }

    public class Journal : Component, IJournal
    {
        public Journal(IAccessUser user) : base(user) { }

        public override string MonikerName => "Journal " + TransactionNumber;
        public long TransactionNumber { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public int FiscalYear { get; set; }
        public int AccountingPeriod { get; set; }
        public string TransactionBy { get; set; }
        public decimal Amount { get; set; }
        public JournalOrigin Origin { get; set; }
        public IBudgetNumber CreditBudgetNumber { get; set; }
        public IBudgetNumber DebitBudgetNumber { get; set; }
        public string Description { get; set; }
        public ComponentBatchFlags BatchFlags { get; set; }
    }

    public class JournalCollection : Component, IJournalCollection
    {
        private readonly List<IJournal> _journals = new List<IJournal>();

        public JournalCollection(IAccessUser user) : base(user) { }

        public int Count => _journals.Count;

        public Result Add(IJournal journal)
        {
            _journals.Add(journal);
            return Result.Success;
        }

        public IEnumerator GetEnumerator() => _journals.GetEnumerator();
    }

    public class BudgetNumber : Component, IBudgetNumber, IBudgetNumberBase
    {
        public BudgetNumber(IAccessUser user) : base(user) { }

        public override string MonikerName => "BudgetNumber " + Code;
        public string Code { get; set; }
        public int BudgetNumberKey { get; private set; }

        public Result LoadByID()
        {
            var rows = Query("SELECT BUDGETNUMBERKEY FROM CDR.BUDGETNUMBER WHERE CODE = @code", ("@code", Code)).Rows;
            if (rows.Count == 0)
            {
                return NoData(MonikerName);
            }
            BudgetNumberKey = Convert.ToInt32(rows[0][0]);
            return Result.Success;
        }
    }

    public class AccountingPeriodCollection : Component, IAccountingPeriodCollection
    {
        public AccountingPeriodCollection(IAccessUser user) : base(user) { }

        public Result GetFiscalYearAndAccountPeriod(DateTime date, out int fiscalYear, out int accountingPeriod)
        {
            var rows = Query("SELECT FISCALYEAR, PERIOD FROM CDR.ACCOUNTINGPERIOD WHERE date(@date) BETWEEN STARTDATE AND ENDDATE",
                ("@date", date)).Rows;
            fiscalYear = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0][0]);
            accountingPeriod = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0][1]);
            return rows.Count == 0 ? NoData("Accounting period for " + date) : Result.Success;
        }
    }

    public class FeeTransaction : Component, Welririx.CDR.IFeeTransaction
    {
        public FeeTransaction(IAccessUser user) : base(user) { }

        public override string MonikerName => "FeeTransaction " + TransactionNumber;
        public int TransactionNumber { get; set; }
        public Fee Fee { get; private set; }

        public Result LoadByKey()
        {
            var rows = Query("SELECT FT.CODE " +
                "FROM CDR.APTRN T JOIN CDR.FEE F ON F.FEEKEY = T.FEEKEY " +
                "JOIN CDR.FEETYPEVERSION V ON V.FEETYPEVERSIONKEY = F.FEETYPEVERSIONKEY " +
                "JOIN CDR.FEETYPE FT ON FT.FEETYPEKEY = V.FEETYPEKEY WHERE T.APTRNNO = @number",
                ("@number", TransactionNumber)).Rows;
            if (rows.Count == 0)
            {
                return NoData(MonikerName);
            }
            Fee = new Fee(new FeeTypeVersion(new FeeType(Convert.ToString(rows[0][0]))));
            return Result.Success;
        }
    }

    /// <summary>
    /// The fee that a transaction charges.
    /// </summary>
    public class Fee
    {
        public Fee(FeeTypeVersion feeTypeVersion)
        {
            FeeTypeVersion = feeTypeVersion;
        }

        public FeeTypeVersion FeeTypeVersion { get; }
    }

    /// <summary>
    /// A version of a fee type.
    /// </summary>
    public class FeeTypeVersion
    {
        public FeeTypeVersion(FeeType feeType)
        {
            FeeType = feeType;
        }

        public FeeType FeeType { get; }
    }

    /// <summary>
    /// A fee type, named by its code.
    /// </summary>
    public class FeeType
    {
        public FeeType(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    /// <summary>
    /// A formula handler of CDR.EVENTHANDLER.
    /// </summary>
    public class BusinessEventHandler : IEventHandler
    {
        internal BusinessEventHandler(IAccessUser user, int handlerKey, string displayName)
        {
            HandlerKey = handlerKey;
            HandlerDisplayName = displayName;
            Event = new BusinessEvent(user, handlerKey);
        }

        public int HandlerKey { get; }
        public string HandlerDisplayName { get; }
        public BusinessEvent Event { get; }
    }

    /// <summary>
    /// The formula of a handler, read by Load.
    /// </summary>
    public class BusinessEvent : Component
    {
        private readonly int _handlerKey;

        internal BusinessEvent(IAccessUser user, int handlerKey) : base(user)
        {
            _handlerKey = handlerKey;
        }

        public string FormulaText { get; private set; }

        public Result Load()
        {
            var rows = Query("SELECT FORMULA FROM CDR.EVENTHANDLER WHERE HANDLERKEY = @key", ("@key", _handlerKey)).Rows;
            FormulaText = rows.Count == 0 ? null : rows[0][0] as string;
            return rows.Count == 0 ? NoData("Event handler " + _handlerKey) : Result.Success;
        }
    }

    public class JournalSetup : IJournalSetup
    {
        internal JournalSetup(IEventHandler credit, IEventHandler debit, CDRFeeTransactionType feeTransactionType)
        {
            CreditBudgetNumberFormula = credit;
            DebitBudgetNumberFormula = debit;
            FeeTransactionType = feeTransactionType;
        }

        public IEventHandler CreditBudgetNumberFormula { get; }
        public IEventHandler DebitBudgetNumberFormula { get; }
        public CDRFeeTransactionType FeeTransactionType { get; }
    }

    public class JournalSetupCollection : Component, IJournalSetupCollection
    {
        private readonly List<IJournalSetup> _setups = new List<IJournalSetup>();

        public JournalSetupCollection(IAccessUser user) : base(user) { }

        public int MaxRecords { get; set; }
        public int Count => _setups.Count;
        public IJournalSetup this[int index] => _setups[index];

        public Result Load()
        {
            var rows = Query("SELECT S.FEETRANSACTIONTYPE, C.HANDLERKEY, C.DISPLAYNAME, D.HANDLERKEY AS DEBITKEY, D.DISPLAYNAME AS DEBITNAME " +
                "FROM CDR.JOURNALSETUP S JOIN CDR.EVENTHANDLER C ON C.HANDLERKEY = S.CREDITHANDLERKEY " +
                "JOIN CDR.EVENTHANDLER D ON D.HANDLERKEY = S.DEBITHANDLERKEY ORDER BY S.JOURNALSETUPKEY LIMIT @max",
                ("@max", MaxRecords > 0 ? MaxRecords : -1)).Rows;
            _setups.Clear();
            _setups.AddRange(rows.Cast<DataRow>().Select(r => new JournalSetup(
                new BusinessEventHandler(User, Convert.ToInt32(r[1]), Convert.ToString(r[2])),
                new BusinessEventHandler(User, Convert.ToInt32(r[3]), Convert.ToString(r[4])),
                Enum.Parse<CDRFeeTransactionType>(Convert.ToString(r[0]), true))));
            return rows.Count == 0 ? NoData("Journal setup") : Result.Success;
        }
    }

    #endregion
}
