/*
 * Shapes for the service's merchant JSON. DepartmentsResponse holds either the list (merchants
 * with count) or one merchant, beside the code r. DepartmentForCreate holds the two fields a new
 * one is given.
 */
using System.Collections.Generic;

namespace backstage.Models
{
    public class DepartmentsResponse
    {
        public int r { get; set; }
        public int count { get; set; }
        public List<Department> merchants { get; set; } = new List<Department>();
        public Department? merchant { get; set; }
    }

    public class Department
    {
        public int merchant_id { get; set; }
        public string? name { get; set; }
        public string? phone { get; set; }
    }

    public class DepartmentForCreate
    {
        public string? name { get; set; }
        public string? phone { get; set; }
    }
}
