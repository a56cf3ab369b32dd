/*
 * Contract that maps a transaction date to its fiscal year and period.
 */
using System;

namespace Welririx.CDR.BatchProcesses.Journal
{
	public interface IFiscalService
	{
		void GetYearAndPeriodForTranDate(DateTime date, out int year, out int period);
	}
}
