/*
 * Generic service reply: code r, message m, and any per-item failures in failInfo.
 */
using System.Collections.Generic;

namespace TokenVault_management.Models
{
    public class Response
    {
        public int r { get; set; }
        public string? m { get; set; }
        public List<string>? failInfo { get; set; }
    }
}
