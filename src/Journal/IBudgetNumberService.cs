/*
 * Contract for resolving a budget number code to a budget number.
 */
using Welririx.Resources;

namespace Welririx.CDR.BatchProcesses.Journal
{
	public interface IBudgetNumberService
	{
		void GetBudgetNumberForCode(string budgetNumberCode, out IBudgetNumber budgetNumber);
	}
}
