/*
 * Phase states that tell TransactionManager whether to keep fetching batches.
 */
namespace Welririx.CDR.BatchProcesses.Journal
{
	public enum JournalRunPhaseStatus
	{
		JournalRunProcessing = 0,
		NoMoreTransactions = 1,
	}
}
