#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Welririx.Core.AccessControl;
using Welririx.Resources;
using Welririx.Core.Business;
using Welririx.Core;

#endregion

namespace Welririx.CDR.BatchProcesses.Journal
{
    /// <summary>
    /// Manages the access to budget numbers.
    /// </summary>
    public class BudgetNumberService : IBudgetNumberService
    {
        #region Fields

        private IAccessUser _user;
        /// <summary>
        /// The cache is keyed by the code exactly as passed in, untrimmed, while the lookup at load
        /// time uses the trimmed code, so " A1" and "A1" load and cache separately. Concurrent, as the
        /// unlocked reads run beside an add made under the lock.
        /// </summary>
        private IDictionary<string, IBudgetNumber> _budgetNumbers = new ConcurrentDictionary<string, IBudgetNumber>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="BudgetNumberService"/> class.
        /// </summary>
        /// <param name="clonedUser">The cloned user.</param>
        public BudgetNumberService(IAccessUser clonedUser)
        {
            // Kept for every load this service makes; the generator passes a cloned user when
            // cloning is required, so lookups can run on their own provider.
            _user = clonedUser;
        }

        #region IBudgetNumberService Members

        /// <summary>
        /// Retrieves the budget number for a particular code.  This method caches
        /// the value that it retrieves.
        /// </summary>
        /// <param name="budgetNumberCode">The user defined budget number corresponding to the identifier on hand.</param>
        /// <param name="budgetNumber">The actual budget number object.</param>
        public void GetBudgetNumberForCode(string budgetNumberCode, out IBudgetNumber budgetNumber)
        {
            Result r = Result.Success;
            try
            {
                // This first check runs without the lock and is only a fast path; the second check
                // inside the lock decides whether to load.
                if (!_budgetNumbers.ContainsKey(budgetNumberCode))
                {
                    lock (_budgetNumbers)
                    {
                        // check again, maybe some other thread added it in the meantime
                        if (!_budgetNumbers.ContainsKey(budgetNumberCode))
                        {
                            // Get the ID corresponding to the provided code.
                            budgetNumber = ServerApplication.NewReadOnlyComponent<IBudgetNumber>(_user);
                            budgetNumber.Code = budgetNumberCode.Trim();
                            r = budgetNumber.LoadByID();
                            // Assert runs before the success test below, so the else branch only
                            // handles the no-data case unless Assert lets failures through.
                            r.Assert();
                            if (r.IsSuccess && !r.IsNoDataFound)
                            {
                                // Only found budget numbers are cached; a missing code is looked
                                // up again on every call.
                                _budgetNumbers.Add(budgetNumberCode, budgetNumber);
                            }
                            else
                            {
                                budgetNumber = null;
                                // This result is never returned or thrown, so a missing code
                                // reaches the caller only as a null budgetNumber.
                                r += new Result(0L,
                                    ResultSeverity.Error,
                                    "CreateJournalsTask: ProcessJournalTransaction - "
                                    + "GetBudgetNumberForCode failed for BudgetNumberCode -'"
                                    + budgetNumberCode.ToString() + "'");
                            }
                            // Returns straight from inside the lock so a fresh load never falls
                            // through to the dictionary read below.
                            return;
                        }
                    }
                }
                budgetNumber = _budgetNumbers[budgetNumberCode];
            }
            catch (Exception ex)
            {
                // Any exception, including one from Assert, is thrown on with the code, so a failed
                // load is not taken for an unknown code.
                budgetNumber = null;
                r += new Result(0L,
                        ResultSeverity.Error,
                        "CreateJournalsTask: ProcessJournalTransaction - "
                        + "GetBudgetNumberForCode failed for BudgetNumberCode -'"
                        + budgetNumberCode.ToString() + "'", ex);
                throw new ResultException(r);
            }
        }
        #endregion
    }
}
