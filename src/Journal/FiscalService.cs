#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Welririx.Core.AccessControl;
using Welririx.Resources;
using Welririx.Core;

#endregion

namespace Welririx.CDR.BatchProcesses.Journal
{
    /// <summary>
    /// The service is responsible for managing access to Fiscal information.
    /// </summary>
    public class FiscalService : IFiscalService
    {
        #region Fields

        private IAccessUser _user;
        /// <summary>
        /// Keyed by the full DateTime, time included, so two times on the same day are looked up
        /// and cached separately. Each value is {fiscalYear, accountingPeriod}. Concurrent, as the
        /// unlocked reads run beside an add made under the lock.
        /// </summary>
        private IDictionary<DateTime, int[]> _periods = new ConcurrentDictionary<DateTime, int[]>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FiscalService"/> class.
        /// </summary>
        /// <param name="clonedUser">The cloned user.</param>
        public FiscalService(IAccessUser clonedUser)
        {
            _user = clonedUser;
        }

        #region IFiscalService Members

        /// <summary>
        /// Get the year and period for a particular transaction date.
        /// </summary>
        /// <param name="date">The date of the transaction.</param>
        /// <param name="fiscalYear">The year that the transaction is attributable to.</param>
        /// <param name="accountingPeriod">The period that the transaction is attributable to.</param>
        public void GetYearAndPeriodForTranDate(DateTime date, out int fiscalYear, out int accountingPeriod)
        {
            // Unlocked fast path; the check is repeated under the lock before loading.
            if (!_periods.ContainsKey(date))
            {
                lock (_periods)
                {
                    // check again, maybe some other thread added it in the meantime
                    if (!_periods.ContainsKey(date))
                    {
                        IAccountingPeriodCollection apCollection = ServerApplication.NewComponent<IAccountingPeriodCollection>(_user);
                        apCollection.GetFiscalYearAndAccountPeriod(date, out fiscalYear, out accountingPeriod).Assert();
                        // A zero or negative year or period counts as not found and is never
                        // cached.
                        if (fiscalYear > 0 && accountingPeriod > 0)
                        {
                            _periods.Add(date, new int[] { fiscalYear, accountingPeriod });
                        }
                        else
                        {
                            // Unlike the budget number lookup, a missing period throws, which
                            // fails the whole task for that date.
                            throw new ApplicationException(String.Format(
                                "No fiscal period was found for date {0}", date));
                        }
                    }
                }
            }
            // Reached both after a fresh load and on a cache hit, so the out values always come
            // from the cache.
            fiscalYear = _periods[date][0];
            accountingPeriod = _periods[date][1];
        }
        #endregion
    }
}
