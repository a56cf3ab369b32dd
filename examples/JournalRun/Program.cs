// The host's part of a batch process, as an example: it configures the system log, signs in a user on the
// database file and starts the journal run.
// dotnet run --project examples/JournalRun -- <database file> <system log file> [batch size] [workers]
using System;
using Welririx.CDR.BatchProcesses.Journal;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Security;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: JournalRun <database file> <system log file> [batch size] [workers]");
    return 2;
}

ServerApplication.SysConfig.LogDestinationFile = args[1];
UserSecurityService.CurrentUser = WelririxUtilities.CreateAccessUser(new CDBProvider(args[0]), Environment.UserName);

var generator = new JournalsGenerator(args.Length > 2 ? int.Parse(args[2]) : 100, args.Length > 3 ? short.Parse(args[3]) : (short)2);
generator.Generate();
Console.WriteLine(generator.LastInvocationResult.IsSuccess ? "Journal run succeeded." : generator.LastInvocationResult.ToString());
return generator.LastInvocationResult.IsSuccess ? 0 : 1;
