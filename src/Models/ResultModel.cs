/*
 * CallApi returns a ResultModel from every call; UserAddResponse reads a reply whose m may be any
 * JSON value.
 */
namespace backstage.Models
{
    public class ResultModel
    {
        public bool IsSuccess { get; set; }
        public object? Data { get; set; }
        public string? Message { get; set; }
    }

    public class UserAddResponse
    {
        public int r { get; set; }
        public object? m { get; set; }
    }
}
