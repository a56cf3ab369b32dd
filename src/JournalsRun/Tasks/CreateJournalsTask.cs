/*
 * Turns one batch of transaction rows from the journals context into journal components and then
 * stages them for saving. Invoke builds a fresh journal collection and runs CreateJournalEntries,
 * then runs SaveJournalEntries only if that succeeded, and logs any failure through the context.
 * PopulateJournalInfo maps each row's columns and calls ProcessJournalTransaction, which picks
 * credit and debit budget numbers using the context's journal setups, event handlers and budget
 * number service. SaveJournalEntries copies each journal's values into the context's SQL builder.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Logging;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources;
using Welririx.CDR.BatchProcesses.Journal;

namespace Welririx.CDR.BatchProcesses.JournalsRun.Tasks
{
	public class CreateJournalsTask : WelririxContextTask
	{
		#region Properties

        public IJournalCollection Journals { get; private set; }
        public new JournalsContext Context => (JournalsContext)base.Context;

        #endregion

		#region Constructor(s)
		
		public CreateJournalsTask() { }

		public CreateJournalsTask(JournalsContext context)
			: base(context) { }
		
		#endregion

		#region Public Method(s)

		public override void Invoke()
		{
			var result = Result.Success;

			//If user did not cancel the batch process
			if (!IsHalting)
			{
				try
				{
                    // A null Transactions table means no batch was supplied, and the task then
                    // finishes with Success and builds no journals.
                    if (Context.Transactions != null)
					{
						// Halting is checked again here, so a cancel that arrives after the outer
						// check still skips all the work.
						if (!IsHalting)
						{
							// Each invocation starts with an empty collection, so journals from an
							// earlier batch are not staged again.
							Journals = ServerApplication.NewComponent<IJournalCollection>(Context.User);
				
							if (result.IsSuccess)
							{
								result += CreateJournalEntries();
							}

							// Saving runs only if creation succeeded, so after the first failed
							// row nothing is staged for this batch. A halt during creation ends
							// the loop with Success, so the journals built up to that point are
							// still staged.
							if (result.IsSuccess)
							{
								result += SaveJournalEntries();
							}

							if (result.HasFailed)Context.LogException(result, this);
						}
					}
				}
				catch (Exception ex)
				{
					result += new Result(this, 1437995, ResultSeverity.Error, ex);
                    Context.LogException(result, this);
				}
			}

			// LastInvocationResult is set even when halting skipped everything, and in that case
			// it is Success.
			LastInvocationResult = result;
		}

		#endregion

		#region Private Method(s)

		private Result CreateJournalEntries()
		{
            var result = Result.Success;
		    CdrBatchProcessLog.Publish("CreateJournalTask:CreateJournalEntries", "Create Create Journal Entries started.");

            // This flag is declared once for the whole loop. Any row that sets it ends the loop
            // through the throw below.
            var failedValidation = false;

			foreach (DataRow transaction in Context.Transactions.Rows)
			{
				if (IsHalting)
				{
					break;
				}
				try
				{
					var journal = ServerApplication.NewComponent<IJournal>(Context.User);
					// These flags switch off before-validate and identity update and refresh for
					// the journal while it is built in batch.
					journal.BatchFlags = ComponentBatchFlags.SuppressBeforeValidate | ComponentBatchFlags.SuppressIdentityUpdate | ComponentBatchFlags.SuppressIdentityRefresh;

					// This is an assignment, not +=, so result reflects only the current row.
					result = PopulateJournalInfo(transaction, ref journal, ref failedValidation);
					// A failed result or a missing field becomes an exception, so the catch below
					// records it and stops at the first bad row. Journals already added stay in
					// the collection.
					if (result.HasFailed || failedValidation)
						throw new Exception("CreateJournalsTask: CreateJournalEntries - function failed at " +
                            DateTime.Now);

					result = Journals.Add(journal);
					if (result.HasFailed)
						break;
				}
				catch (Exception ex)
				{
                    result += new Result(this, 1437995, ResultSeverity.Error, ex);
                    break;
                }
			}

			return result;
		}

        /// <summary>
        /// Fills the journal from one row, sets failedValidation when a required column is missing,
        /// and returns errors from the fiscal and budget lookups. The budget step runs only if
        /// failedValidation is false at the end.
        /// </summary>
        public Result PopulateJournalInfo(DataRow transaction, ref IJournal journal, ref bool failedValidation)
        {
            var result = Result.Success;
            try
            {
                if (transaction["TRANSACTIONNUMBER"] != null)
                {
                    journal.TransactionNumber = Converter.ConvertToInt64(transaction["TRANSACTIONNUMBER"]);
                }
                else
                {
                    failedValidation = true;
                }

                if (transaction["TRANSACTIONDATETIME"] != null)
                {
                    journal.TransactionDateTime =
                        Convert.ToDateTime(transaction["TRANSACTIONDATETIME"]);
                    var year = 0;
                    var period = 0;
                    // Only the date part is sent, so any time of day on a given date resolves the
                    // same as midnight of that date.
                    Context.FiscalService.GetYearAndPeriodForTranDate(
                            Convert.ToDateTime(transaction["TRANSACTIONDATETIME"]).Date, out year, out period);
                    // Both year and period must be positive. A zero from the service adds an error
                    // and leaves FiscalYear and AccountingPeriod unset.
                    if (result.IsSuccess && year > 0 && period > 0)
                    {
                        journal.FiscalYear = year;
                        journal.AccountingPeriod = period;
                    }
                    else
                    {
                        result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: PopulateJournalInfo - No Fiscal Year or Accounting Period for Transaction Date " + journal.TransactionDateTime.ToShortDateString());
                    }
                }
                else
                {
                    failedValidation = true;
                }

                if (transaction["TRANSACTIONBY"] != null)
                {
                    // An empty TRANSACTIONBY falls back to the running user's name.
                    if (transaction["TRANSACTIONBY"].ToString() != "")
                    {
                        journal.TransactionBy = transaction["TRANSACTIONBY"].ToString();
                    }
                    else
                    {
                        journal.TransactionBy = Context.User.UserName;
                    }
                }
                else
                {
                    failedValidation = false;
                }

                //Transaction AMount
                var transactionValue = new decimal(0);

                if (transaction["TRANSACTIONAMOUNT"] != null)
                {
                    transactionValue = Convert.ToDecimal(transaction["TRANSACTIONAMOUNT"]);
                }
                else
                {
                    failedValidation = true;
                }
                //Note: this is required or else abs() method can't be applied on a negative value
                if (transactionValue >= 0)
                {
                    journal.Amount = transactionValue;
                }
                else
                {
                    // A negative amount is flipped, so -25.50 becomes 25.50 and the journal does
                    // not keep the sign.
                    journal.Amount = transactionValue * -1;
                }

                if (!failedValidation)
                {
                    // Budget numbers are looked up only when every required column was present.
                    result += ProcessJournalTransaction(transaction, ref journal);
                }
            }
            catch (Exception ex)
            {
                // Any exception here, such as a Convert failing on a bad value, becomes an error
                // result instead of propagating.
                result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: PopulateJournalInfo - function failed at " + 
                    DateTime.Now
                    + ", for " + journal.Origin + " - " + journal.TransactionNumber, ex);
            }

            return result;
        }

        private CDRFeeTransactionType getFeeTransactionEnumType(string id)
        {
            var enumType = new CDRFeeTransactionType();
            try
            {
                // Parsing ignores case and also accepts numeric strings. An unknown name throws
                // ArgumentException and yields the enum's default value, zero, which then matches
                // only a setup row holding that value.
                enumType = (CDRFeeTransactionType)Enum.Parse(typeof(CDRFeeTransactionType), id, true);
            }
            catch (ArgumentException)
            {
                return new CDRFeeTransactionType();
            }
            return enumType;
        }

        public Result ProcessJournalTransaction(DataRow row, ref IJournal journal)
        {
            var result = Result.Success;
            object pCreditCode = null;
            object pDebitCode = null;
            // This starts at the enum default, so a row with no TRANSACTIONTYPE is matched against
            // the setups as the zero value.
            var feeTranType = new CDRFeeTransactionType();
            IBudgetNumber credit = null;
            IBudgetNumber debit = null;
            if (row["TRANSACTIONTYPE"] != null)
            {
                feeTranType = getFeeTransactionEnumType(row["TRANSACTIONTYPE"].ToString());
            }

            IEventHandler credithandler = null;
            IEventHandler debithandler = null;
            // Each JournalSetups row holds the credit handler in column 0, the debit handler in
            // column 1 and the fee transaction type in column 2. The first row whose type matches
            // is used.
            for (var i = 0; i < Context.JournalSetups.GetLength(0); i++)
            {
                var setupFeeTranType = Context.JournalSetups[i, 2];
                // This is an unboxing cast, so column 2 must hold this enum or its underlying
                // integer. Anything else throws, and PopulateJournalInfo's catch reports it.
                if ((CDRFeeTransactionType)setupFeeTranType == feeTranType)
                {
                    credithandler = Context.JournalSetups[i, 0] as IEventHandler;
                    debithandler = Context.JournalSetups[i, 1] as IEventHandler;
                    break;
                }
            }

            // A handler key of 1 or less counts as no handler, so both handlers must be present
            // with a key of at least 2.
            if (credithandler == null || credithandler.HandlerKey <= 1 || debithandler == null || debithandler.HandlerKey <= 1)
            {
                result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - no credit and/or debit event handlers were found");
                return result;
            }

            var acctTran = ServerApplication.NewComponent<IFeeTransaction>();

            acctTran.TransactionNumber = Converter.ConvertToInt32(row["TRANSACTIONNUMBER"]);
            // The events run only when the fee transaction loads successfully and a row is found.
            // If no row is found and the load result still counts as success, both codes stay null
            // and the last branch below reports both as missing.
            result = acctTran.LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
            {
                // Each handler writes its budget number code into the ref argument, and the fee
                // type is passed to the event as well.
                result += ServerApplication.InvokeSpecificEvent(credithandler, Context.User, ref pCreditCode, acctTran, acctTran.Fee.FeeTypeVersion.FeeType);
                result += ServerApplication.InvokeSpecificEvent(debithandler, Context.User, ref pDebitCode, acctTran, acctTran.Fee.FeeTypeVersion.FeeType);
            }

            if (result.IsSuccess)
            {
                if (pCreditCode != null && pDebitCode != null)
                {
                    journal.Origin = JournalOrigin.CDR;
                    // Each code is resolved from its text. A lookup that returns null adds an
                    // error, but the other side is still tried.
                    Context.BudgetNumberService.GetBudgetNumberForCode(pCreditCode.ToString(), out credit);
                    if (credit != null)
                    {
                        journal.CreditBudgetNumber = credit;
                    }
                    else
                    {
                        result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for CreditBudgetNumberCode -'" + pCreditCode + "', for AccountTransaction - " + acctTran.TransactionNumber);
                    }
                    Context.BudgetNumberService.GetBudgetNumberForCode(pDebitCode.ToString(), out debit);
                    if (debit != null)
                    {
                        journal.DebitBudgetNumber = debit;
                    }
                    else
                    {
                        result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ValidateBudgetNumberCode failed for DebitBudgetNumberCode -'" + pDebitCode + "', for AccountTransaction - " + acctTran.TransactionNumber);
                    }
                }
                else if (pCreditCode == null && pDebitCode != null)
                {
                    result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Credit budget number cannot be null. Check the formula -'" + credithandler.HandlerDisplayName + "', for AccountTransaction - " + acctTran.TransactionNumber);
                }
                else if (pDebitCode == null && pCreditCode != null)
                {
                    result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - DEbit budget number cannot be null. Check the formula -'" + debithandler.HandlerDisplayName + "', for AccountTransaction - " + acctTran.TransactionNumber);
                }
                else
                {
                    result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - Both credit/debit budget number cannot be null. Check these formulas -'" + debithandler.HandlerDisplayName + ", " + credithandler.HandlerDisplayName + "', for AccountTransaction - " + acctTran.TransactionNumber);
                }
            }

            // Any failure, whether from loading, the handlers or the budget lookups, gets one more
            // generic error appended.
            if (!result.IsSuccess)
            {
                result += new Result(1437995L, ResultSeverity.Error, "CreateJournalsTask: ProcessJournalTransaction - ServerApplication.InvokeBatchEvent Failed.");
            }

            return result;
        }

		private Result SaveJournalEntries()
		{
            var result = Result.Success;
		    CdrBatchProcessLog.Publish("SaveJournalTask: SaveJournalEntries", "Started Committing " + Journals.Count +
                        " Journal Entry(ies) to database.");
		    // The builder comes from the context and is associated with each journal in turn. This
		    // method only sets its column values.
		    var builder = Context.Builder;

		    if (result.IsSuccess)
		    {
		        try
		        {
                    string accountingPeriod = "ACCOUNTINGPERIOD";
                    string addBy = "ADDBY";
                    string addDate = "ADDDTTM";
                    string amount = "AMOUNT";
                    string creditBudgetNumbKey = "CREDITBUDGETNUMBERKEY";
                    string debitBudgetNumbKey = "DEBITBUDGETNUMBERKEY";
                    string description = "DESCRIPTION";
                    string fiscalyear = "FISCALYEAR";
                    string modBy = "MODBY";
                    string modDate = "MODDTTM";
                    string multiFlag = "MULTIDISTRIBUTIOLNALFLAG";
                    string origin = "ORIGIN";
                    string taxInclnFlag = "TAXINCLUSIVEFLAG";
                    string transactionBy = "TRANSACTIONBY";
                    string transactionDateTime = "TRANSACTIONDTTM";
                    string transNo = "TRANSACTIONNUMBER";

                    // For every journal, ADDBY is the running user and ADDDTTM is the current
                    // time, while MODBY, MODDTTM and the two flag columns are written as DBNull.
                    foreach (IJournal journal in Journals)
                    {
                        // Budget number keys are read through IBudgetNumberBase, so a null budget
                        // number, or one not of that type, gives a null key. ORIGIN is the
                        // character that EnumerationUtil returns for the origin's name, declared
                        // as a string.
                        builder
                            .AssociateWith(journal)
                            .SetValueFor(accountingPeriod, journal.AccountingPeriod, typeof(int))
                            .SetValueFor(addBy, Context.User.UserName, typeof(string))
                            .SetValueFor(addDate, DateTime.Now, typeof(DateTime))
                            .SetValueFor(amount, journal.Amount, typeof(decimal))
                            .SetValueFor(creditBudgetNumbKey,
                                (journal.CreditBudgetNumber as IBudgetNumberBase)?.BudgetNumberKey, typeof(int))
                            .SetValueFor(debitBudgetNumbKey,
                                (journal.DebitBudgetNumber as IBudgetNumberBase)?.BudgetNumberKey, typeof(int))
                            .SetValueFor(description, journal.Description, typeof(string))
                            .SetValueFor(fiscalyear, journal.FiscalYear, typeof(int))
                            .SetValueFor(modBy, DBNull.Value, typeof(string))
                            .SetValueFor(modDate, DBNull.Value, typeof(DateTime))
                            .SetValueFor(multiFlag, DBNull.Value, typeof(string))
                            .SetValueFor(origin,
                                (char)Welririx.Core.Configuration.EnumerationUtil.GetValue<JournalOrigin>(journal.Origin.ToString()),
                                typeof(string))
                            .SetValueFor(taxInclnFlag, DBNull.Value, typeof(string))
                            .SetValueFor(transactionBy, journal.TransactionBy, typeof(string))
                            .SetValueFor(transactionDateTime, journal.TransactionDateTime, typeof(DateTime))
                            .SetValueFor(transNo, journal.TransactionNumber, typeof(long));
                    }
                }
		        catch (Exception ex)
		        {
		            // An exception from the builder is logged and added as an error. Invoke then
		            // receives the failed result and logs it again.
		            Context.LogException(result, "Failed when saving JournalsCollection record.");
                    result += new Result(1437995L, ResultSeverity.Error, ex);
                }
		    }
		    return result;
		}

		#endregion
	}
}
