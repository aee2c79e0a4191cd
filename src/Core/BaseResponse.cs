/*
 * Holds the outcome of a driver call. Success depends only on whether an exception was given, so a
 * message on its own still means success. The generic form adds Data, which is kept even when an
 * exception is also passed.
 */
using System;

namespace SyneZo.Core.Models
{
    /// <summary>
    /// 通用操作结果：带异常构造即为失败，否则为成功
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// 结果信息（失败且未给出信息时取异常信息）
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// 失败时的异常
        /// </summary>
        public Exception Exception { get; }

        public BaseResponse() : this(null, null) { }

        public BaseResponse(string message) : this(null, message) { }

        public BaseResponse(Exception exception) : this(exception, null) { }

        public BaseResponse(Exception exception, string message)
        {
            Exception = exception;
            IsSuccess = exception == null;
            // An empty or null message is replaced by the exception's message. With no exception,
            // the message stays as given: (new IOException("x"), "") gives "x", while (null, "")
            // gives "".
            Message = string.IsNullOrEmpty(message) ? exception?.Message ?? message : message;
        }
    }

    /// <summary>
    /// 带数据的操作结果
    /// </summary>
    public class BaseResponse<T> : BaseResponse
    {
        /// <summary>
        /// 结果数据
        /// </summary>
        public T Data { get; }

        public BaseResponse(T data) : this(data, null, null) { }

        public BaseResponse(T data, string message) : this(data, null, message) { }

        public BaseResponse(T data, Exception exception, string message) : base(exception, message)
        {
            Data = data;
        }
    }
}
