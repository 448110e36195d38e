using System;

namespace Base
{
    /// <summary>
    /// The outcome of an operation as a name, e.g. "Success" or "NetworkError". Converts to and
    /// from its string, so a status read from a reply compares directly with these values.
    /// </summary>
    public class Status
    {
        public static readonly Status Success = new Status("Success");
        public static readonly Status UnexpectedError = new Status("UnexpectedError");
        public static readonly Status NetworkError = new Status("NetworkError");
        public static readonly Status NetworkTimeout = new Status("NetworkTimeout");
        public static readonly Status InvalidRemoteData = new Status("InvalidRemoteData");
        public static readonly Status NotModified = new Status("NotModified");
        public static readonly Status NotFound = new Status("NotFound");
        public static readonly Status Unauthorized = new Status("Unauthorized");
        public static readonly Status Canceled = new Status("Canceled");

        private readonly string _status;

        public Status(string status)
        {
            _status = status;
        }

        public static implicit operator string(Status s)
        {
            return s == null ? null : s._status;
        }

        public static explicit operator Status(string s)
        {
            return s == null ? null : new Status(s);
        }

        public override string ToString()
        {
            return _status;
        }
    }

    /// <summary>
    /// A Status with an optional message; successful when the status is Success.
    /// </summary>
    public class Result
    {
        public Result(Status status, string message = null)
        {
            Status = status;
            Message = message;
        }

        /// <summary>
        /// Copies the status and message of another result, e.g. a failed Result&lt;T&gt;.
        /// </summary>
        public Result(Result other)
        {
            Status = other.Status;
            Message = other.Message;
        }

        public Status Status { get; private set; }

        public string Message { get; private set; }

        public bool IsSuccess
        {
            get { return (string)Status == (string)Status.Success; }
        }

        public static implicit operator Result(Status s)
        {
            return new Result(s);
        }
    }

    /// <summary>
    /// A Result that carries a value when it succeeded.
    /// </summary>
    public class Result<T> : Result
    {
        public Result(T value) : base(Status.Success)
        {
            Value = value;
        }

        public Result(Status status, string message = null) : base(status, message)
        {
        }

        public Result(Result other) : base(other)
        {
        }

        public T Value { get; private set; }

        public static implicit operator Result<T>(T value)
        {
            return new Result<T>(value);
        }

        public static implicit operator Result<T>(Status s)
        {
            return new Result<T>(s);
        }
    }

    public delegate void ResultCallback(Result result);

    public delegate void ResultCallback<T>(Result<T> result);
}
