/*
 * Hands out successive batches of account transactions that need journals, through one lazily
 * created pager over CDR.APTRN. GetNextTransactionBatch fetches only while the phase is
 * JournalRunProcessing. Once the pager runs out, the phase changes to NoMoreTransactions and later
 * calls return null.
 */
using System;
using System.Data;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;

namespace Welririx.CDR.BatchProcesses.Journal
{
	public class TransactionManager
	{
		private JournalRunPhaseStatus _phaseStatus;

		private StaticFreeformPager _acctTranPager;

		private readonly object _pagerSync = new object();

		private readonly int _batchSize;

		public TransactionManager(int batchSize)
		{
			_batchSize = batchSize;
		}

		public JournalRunPhaseStatus PhaseStatus
		{
			get => _phaseStatus;
			set => _phaseStatus = value;
		}

		public DataTable GetNextTransactionBatch(IAccessUser user)
		{
			switch (_phaseStatus)
			{
				case JournalRunPhaseStatus.JournalRunProcessing:
					return GetAccountTransactions(_batchSize);
			}

			return null;
		}

		/// <summary>
		/// Retrieve the next batch of apTransanctions
		/// </summary>
		private DataTable GetAccountTransactions(int batchSize)
		{
            // Created under a lock so concurrent first callers share one pager.
            lock (_pagerSync)
            {
                if (_acctTranPager == null)
                {
                    _acctTranPager = CreatePagerForAccountTran(batchSize);
                }
            }
            // Paging and the status change both happen under the pager's own lock, so concurrent
            // callers advance the pager one at a time.
            lock (_acctTranPager.SyncLock)
			{
				if (_phaseStatus != JournalRunPhaseStatus.NoMoreTransactions)
				{
					// When PageNext reports no further page, the status changes, but this call
					// still returns a copy of whatever the pager's table currently holds.
					if (!_acctTranPager.PageNext())
					{
						_phaseStatus = JournalRunPhaseStatus.NoMoreTransactions;
					}
				    // Copy gives the caller its own DataTable, detached from the pager's table.
				    return _acctTranPager.DataTable.Copy();
				}
			}
			return null;
		}

		private static StaticFreeformPager CreatePagerForAccountTran(int batchSize)
		{
            // Rows come back in ascending APTRNNO order and are limited to those above
            // @p_PrimaryKey with a non-null NEEDSJOURNAL. TRANSACTIONNUMBER is set below as the
            // result's key column.
            StaticFreeformPager FreeformResultPager = PagerFactory.CreateStaticFreeformPagerFor<IFeeTransaction>(
               "SELECT T.TRNTYPE AS TRANSACTIONTYPE, T.APTRNNO AS TRANSACTIONNUMBER, T.TRNDTTM AS TRANSACTIONDATETIME, T.TRNBY AS TRANSACTIONBY, T.TRNAMT AS TRANSACTIONAMOUNT ",
                "FROM CDR.APTRN T ",
                "T.APTRNNO > @p_PrimaryKey AND T.NEEDSJOURNAL IS NOT NULL ",
                "ORDER BY T.APTRNNO");
		    
            // Add the parameters
			FreeformResultPager.Params.Add(new DBParameter(FreeformResultPager.PrimaryKeyParameterName, DbType.Int32));

			// Set the maximum records we want to retrieve
			FreeformResultPager.MaxRecords = batchSize;
			FreeformResultPager.ResultPrimaryKeyColumn = "TRANSACTIONNUMBER";

			return FreeformResultPager;
		}
	}
}
