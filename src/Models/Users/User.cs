/*
 * Shapes for users and login replies. User serves both as the user record and as posted form
 * input, which is why it holds pwd, password and newPassword side by side. UserLogin carries the
 * token a login returns, and GetUserResponse reads email at the top level beside the user object.
 */
using System.Collections.Generic;

namespace backstage.Models.Users
{
    public class User
    {
        public int uid { get; set; }
        public string? name { get; set; }
        public string? username { get; set; }
        public string? pwd { get; set; }
        public string? password { get; set; }
        public string? newPassword { get; set; }
        public string? email { get; set; }
        public int enabled { get; set; }
        public bool isAdmin { get; set; }
    }

    public class UserLogin
    {
        public int r { get; set; }
        public string? m { get; set; }
        public string? token { get; set; }
    }

    public class UserResponse
    {
        public int r { get; set; }
        public int userCount { get; set; }
        public List<User> Users { get; set; } = new List<User>();
    }

    public class GetUserResponse
    {
        public int r { get; set; }
        public User? user { get; set; }
        public string? email { get; set; }
    }
}
