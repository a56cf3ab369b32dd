// Stand-in for the product's framework (Welririx.Core): results, conversion, the server application,
// access users and configuration, with only the members that the journal run calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Logging;
using Welririx.Core.Security;
using Welririx.Resources;

namespace Welririx.Core
{
    /// <summary>
    /// How serious a result message is; a no-data message is not a failure.
    /// </summary>
    public enum ResultSeverity
    {
        Success = 0,
        NoDataFound = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// The outcome of an operation: a list of messages, immutable, combined with +.
    /// </summary>
    public class Result
    {
        #region Fields

        private readonly List<(object Source, long Code, ResultSeverity Severity, string Text, Exception Error)> _messages =
            new List<(object, long, ResultSeverity, string, Exception)>();

        /// <summary>
        /// A result with no messages.
        /// </summary>
        public static readonly Result Success = new Result();

        #endregion

        #region Constructors

        private Result() { }

        public Result(long code, ResultSeverity severity, string text) : this(null, code, severity, text, null) { }

        public Result(long code, ResultSeverity severity, string text, Exception ex) : this(null, code, severity, text, ex) { }

        public Result(long code, ResultSeverity severity, Exception ex) : this(null, code, severity, null, ex) { }

        public Result(object source, long code, ResultSeverity severity, Exception ex) : this(source, code, severity, null, ex) { }

        private Result(object source, long code, ResultSeverity severity, string text, Exception ex)
        {
            _messages.Add((source, code, severity, text, ex));
        }

        #endregion

        #region Properties

        /// <summary>
        /// The most serious severity of the messages.
        /// </summary>
        private ResultSeverity Severity => _messages.Select(m => m.Severity).DefaultIfEmpty(ResultSeverity.Success).Max();

        public bool HasFailed => Severity >= ResultSeverity.Error;

        public bool IsSuccess => !HasFailed;

        public bool IsNoDataFound => _messages.Any(m => m.Severity == ResultSeverity.NoDataFound);

        #endregion

        #region Methods

        public static Result operator +(Result left, Result right)
        {
            var sum = new Result();
            sum._messages.AddRange(left._messages);
            sum._messages.AddRange(right._messages);
            return sum;
        }

        /// <summary>
        /// Throws a ResultException when the result has failed.
        /// </summary>
        public void Assert()
        {
            if (HasFailed)
            {
                throw new ResultException(this);
            }
        }

        /// <summary>
        /// The log level that lets through messages of the given severity and above.
        /// </summary>
        public static LogLevel GetLevel(ResultSeverity minSeverity)
        {
            return minSeverity >= ResultSeverity.Error ? LogLevel.Error
                : minSeverity >= ResultSeverity.Warning ? LogLevel.Warn : LogLevel.Info;
        }

        /// <summary>
        /// One line per message: severity, code, source, text and exception.
        /// </summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine, _messages.Select(m => string.Join(" ", new[]
            {
                m.Severity + " " + m.Code + ":", m.Source?.ToString(), m.Text, m.Error?.Message
            }.Where(s => !string.IsNullOrEmpty(s)))));
        }

        #endregion
    }

    /// <summary>
    /// Thrown by Result.Assert for a failed result.
    /// </summary>
    public class ResultException : Exception
    {
        public ResultException(Result result) : base(result.ToString()) { }
    }

    /// <summary>
    /// Conversions used by the batch processes.
    /// </summary>
    public static class Converter
    {
        public static string ResultToString(Result result) => result.ToString();

        public static long ConvertToInt64(object value) => Convert.ToInt64(value);

        public static int ConvertToInt32(object value) => Convert.ToInt32(value);
    }

    /// <summary>
    /// Creates access users.
    /// </summary>
    public static class WelririxUtilities
    {
        public static IAccessUser CreateAccessUser(CDBProvider provider, string userName) => new AccessUser(provider, userName);
    }

    /// <summary>
    /// The server application: its configuration, component creation and the formula engine.
    /// </summary>
    public static class ServerApplication
    {
        /// <summary>
        /// The system configuration that the host sets.
        /// </summary>
        public static class SysConfig
        {
            public static string LogDestinationFile { get; set; }

            public static ResultSeverity LogMinSeverity { get; set; } = ResultSeverity.Warning;
        }

        #region Components

        /// <summary>
        /// Creates the component class of interface T for the user.
        /// </summary>
        public static T NewComponent<T>(IAccessUser user)
        {
            var type = typeof(ServerApplication).Assembly.GetTypes()
                .First(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
            return (T)Activator.CreateInstance(type, user);
        }

        public static T NewComponent<T>() => NewComponent<T>(UserSecurityService.CurrentUser);

        public static T NewReadOnlyComponent<T>(IAccessUser user) => NewComponent<T>(user);

        #endregion

        #region Formulas

        /// <summary>
        /// Evaluates the handler's formula: its text with each {Name} replaced by the named property of
        /// the first argument that has one. An empty formula gives null.
        /// </summary>
        public static Result InvokeSpecificEvent(IEventHandler handler, IAccessUser user, ref object result, params object[] args)
        {
            var formula = handler.Event.FormulaText;
            result = null;
            if (string.IsNullOrWhiteSpace(formula))
            {
                return Result.Success;
            }
            var missing = new List<string>();
            var value = Regex.Replace(formula, @"\{(\w+)\}", match =>
            {
                var holder = args.FirstOrDefault(a => a?.GetType().GetProperty(match.Groups[1].Value) != null);
                if (holder == null)
                {
                    missing.Add(match.Value);
                    return "";
                }
                return Convert.ToString(holder.GetType().GetProperty(match.Groups[1].Value).GetValue(holder));
            });
            if (missing.Count > 0)
            {
                return new Result(0L, ResultSeverity.Error, "Formula '" + handler.HandlerDisplayName + "' names no field " + string.Join(", ", missing));
            }
            result = value.Trim();
            return Result.Success;
        }

        #endregion
    }
}

namespace Welririx.Core.AccessControl
{
    /// <summary>
    /// A signed-in user with the provider of its database.
    /// </summary>
    public interface IAccessUser
    {
        string UserName { get; }

        CDBProvider UsersDefaultProvider { get; }

        ComponentBatchFlags BatchFlags { get; set; }
    }

    internal class AccessUser : IAccessUser
    {
        public AccessUser(CDBProvider provider, string userName)
        {
            UsersDefaultProvider = provider;
            UserName = userName;
        }

        public string UserName { get; }

        public CDBProvider UsersDefaultProvider { get; }

        public ComponentBatchFlags BatchFlags { get; set; }
    }
}

namespace Welririx.Core.Security
{
    /// <summary>
    /// Plain stand-in for sign-in: the host sets the current user of the process.
    /// </summary>
    public static class UserSecurityService
    {
        public static IAccessUser CurrentUser { get; set; }
    }
}

namespace Welririx.Core.Business
{
    /// <summary>
    /// A business component.
    /// </summary>
    public interface IComponent
    {
        /// <summary>
        /// The name that identifies the component in logs and user exceptions.
        /// </summary>
        string MonikerName { get; }
    }

    /// <summary>
    /// What a component skips while it is saved in a batch.
    /// </summary>
    [Flags]
    public enum ComponentBatchFlags
    {
        None = 0,
        SuppressBeforeValidate = 1,
        SuppressIdentityUpdate = 2,
        SuppressIdentityRefresh = 4,
    }
}

namespace Welririx.Core.BatchProcessing
{
    /// <summary>
    /// The kind of process that raised a user exception.
    /// </summary>
    public enum UserExceptionProcessType
    {
        None = 0,
        JournalRun = 1,
    }

    /// <summary>
    /// Stores user exceptions in CDR.USEREXCEPTION.
    /// </summary>
    public static class UserExceptionService
    {
        public static Result Save(int accountKey, string description, string objectName, int processKey,
            IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            return user.UsersDefaultProvider.Execute(
                "INSERT INTO CDR.USEREXCEPTION (ACCOUNTKEY, DESCRIPTION, OBJECTNAME, PROCESSKEY, USERNAME, PROCESSTYPE, SCHEDULEKEY) " +
                "VALUES (@account, @description, @object, @process, @user, @type, @schedule)",
                ("@account", accountKey), ("@description", description), ("@object", objectName), ("@process", processKey),
                ("@user", user.UserName), ("@type", processType.ToString()), ("@schedule", scheduleKey));
        }
    }
}

namespace Welririx.Core.Configuration
{
    /// <summary>
    /// Reads enumeration values by name.
    /// </summary>
    public static class EnumerationUtil
    {
        public static T GetValue<T>(string name) where T : struct, Enum => Enum.Parse<T>(name, true);
    }
}
