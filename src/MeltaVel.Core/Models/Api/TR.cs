/*
 * A generic operation result that carries a success flag, an optional message and an optional
 * payload. Callers build it through the static factories rather than the constructors. Overloads
 * that omit the message or payload leave `Message` null and `Data` at `default(T)`. The
 * non-generic subclass fixes the payload type to string.
 */
namespace MeltaVel.Core.Models.Api
{
    public class TR<T>
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set only by the three-argument constructor; otherwise it keeps `default(T)`, which is
        /// null for reference types and zero or false for value types.
        /// </summary>
        public T Data { get; set; } 

        public TR(bool success, string message, T data)
        {
            IsSuccess = success;
            Message = message;
            Data = data;
        }

        public TR(bool success, string message)
        {
            IsSuccess = success;
            Message = message;
        }

        public TR(bool success)
        {
            IsSuccess = success;
        }

        public static TR<T> Success(string message, T Data)
            => new(true, message, Data);
        public static TR<T> Success(string message)
            => new(true, message);
        public static TR<T> Success()
            => new(true);

        public static TR<T> Error(string message)
            => new(false, message);
        public static TR<T> Error()
            => new(false);

        /// <summary>
        /// A failure result can still carry a payload, for example partial data next to the error
        /// text.
        /// </summary>
        public static TR<T> Error(string message, T Data)
            => new(false, message, Data);
    }

    /// <summary>
    /// Its factories hide the base ones with `new` so that `TR.Success(...)` returns `TR`, not
    /// `TR&lt;string&gt;`. Calls through a `TR&lt;string&gt;`-typed reference still reach the base
    /// factories.
    /// </summary>
    public class TR : TR<string>
    {
        public TR(bool success, string message, string data) : base(success, message, data)
        {
        }

        public TR(bool success, string message) : base(success, message)
        {
        }

        public TR(bool success) : base(success)
        {
        }

        public new static TR Success(string message, string data) => new(true, message, data);

        public static new TR Success(string message) => new(true, message);

        public static new TR Success() => new(true);

        public static new TR Error(string message) => new(false, message);

        public static new TR Error() => new(false);

        public static new TR Error(string message, string data) => new(false, message, data);
    }
}
