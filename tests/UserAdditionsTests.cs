namespace TelvaLia.DBClass.Tests
{
    using System;
    using System.Data;
    using System.Linq;
    using Xunit;

    public class UserAdditionsTests
    {
        private readonly UserAdditions users = new UserAdditions();

        [Fact]
        public void DepartmentIsAddedListedAndDeleted()
        {
            Assert.True(users.InsertDept("D1", "Finance"));
            Assert.Contains(users.GetAllDepartment().Tables[0].Rows.Cast<DataRow>(), r => (string)r["DeptId"] == "D1" && (string)r["DeptName"] == " Finance");
            Assert.True(users.DeleteDepartment("D1"));
            Assert.DoesNotContain(users.GetAllDepartment().Tables[0].Rows.Cast<DataRow>(), r => (string)r["DeptId"] == "D1");
        }
    }
}
