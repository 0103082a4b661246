namespace Application.Core
{
    /// <summary>
    /// A result that carries a message for the caller whether it succeeded or not.
    /// </summary>
    public class Response<T>
    {
        public bool IsSuccess { get; set; }
        public T Value { get; set; }
        public string Message { get; set; }

        public static Response<T> Ok(T value, string message) => new Response<T> { IsSuccess = true, Value = value, Message = message };
        public static Response<T> Fail(T value, string message) => new Response<T> { IsSuccess = false, Value = value, Message = message };
    }
}
