/*
 * Replacement of the marketing-connector framework's data classes, logging helper and exceptions.
 */
using System;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Framework.Data
{
    public class ConnectorDataSource
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<SubmissionTarget> SubmissionTargets { get; set; } = new List<SubmissionTarget>();
    }

    /// <summary>
    /// A data source that only takes submissions and gives no profile back.
    /// </summary>
    public class SubmitOnlyDataSource : ConnectorDataSource
    {
    }

    public class SubmissionTarget
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsReadOnly { get; set; }
    }

    public class EntityProfile
    {
        public Dictionary<string, string> Fields { get; set; }
    }

    public class GlobalSettings
    {
        public bool EnableFormAutoFill { get; set; }
        public bool HideSubmissionError { get; set; }
        public string FormSubmissionFailureMessage { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Framework.DataClasses
{
    public class SaveEntityCriteria
    {
        public Data.ConnectorDataSource Datasource { get; set; }
        public Data.SubmissionTarget SubmissionTarget { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Framework.Helpers
{
    public interface ILoggingHelper
    {
        void Debug(string message, Exception exception);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Writes to standard error.
    /// </summary>
    public class LoggingHelper : ILoggingHelper
    {
        public void Debug(string message, Exception exception) => Console.Error.WriteLine($"DEBUG {message} {exception?.Message}");
        public void Error(string message, Exception exception) => Console.Error.WriteLine($"ERROR {message} {exception?.Message}");
    }
}

namespace Episerver.Marketing.Common.Exceptions
{
    public class CancelActionException : Exception
    {
        public CancelActionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ConfigurationInvalidException : Exception
    {
        public ConfigurationInvalidException(string message) : base(message)
        {
        }
    }
}
