namespace Talnomex.Backend.Models;

/// <summary>
/// The JSON body of a refused request: the message says why, and Data stays empty.
/// </summary>
public class ApiResponse<T>
{
    public ApiResponse(string message)
    {
        Message = message;
    }

    public bool Success { get; set; }

    public string Message { get; set; }

    public T? Data { get; set; }
}
