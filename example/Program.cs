/*
 * Runs UserAdditions once against the database behind the eVidhanDb connection string and prints
 * what each call returns. It adds a department, a role and a user, and then lists all three. The
 * link calls take ids rather than names, so the example reads the new rows' ids back with its own
 * SQL. Each lookup must therefore come after the insert it depends on. It then links the user to
 * the role and the page to the module, adds a top-level menu item, and prints the menu, the
 * language list and the user's modules and pages.
 */
namespace TelvaLia.DBClass.Example
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;

    public static class Program
    {
        public static void Main()
        {
            var users = new UserAdditions();
            Console.WriteLine("department added: " + users.InsertDept("D10", "Accounts"));
            Console.WriteLine("role added: " + users.InsertRole("Clerk", "Keeps the books"));
            Console.WriteLine("user added: " + users.InsertUser("Asha", "Rao", "asha", "secret", "D10", "123412341234"));
            Print("departments", users.GetAllDepartment());
            Print("roles", users.GetAllRole());
            Print("users", users.GetAllUser());

            string userId = Id("select UserId from mUsers where UserName = @Name", "asha");
            // The tests expect role, module, page and menu names to come back with a leading
            // space, so these lookups search with one; user names come back as given.
            string roleId = Id("select RoleId from mRoles where RoleName = @Name", " Clerk");
            Console.WriteLine("role given: " + users.InsertUserRole(userId, roleId));
            Console.WriteLine("module added: " + users.InsertModule("Accounts"));
            Console.WriteLine("page added: " + users.InsertPage("Ledger", "Accounts", "Ledger", "Index"));
            string moduleId = Id("select ModuleId from mModule where ModuleName = @Name", " Accounts");
            string pageId = Id("select PageId from mpage where PageName = @Name", " Ledger");
            Console.WriteLine("page put into module: " + users.InsertModulePage(moduleId, pageId));
            Console.WriteLine("menu item added: " + users.InsertMenu("Ledger", Guid.Empty.ToString(), "Index"));

            // With no user and no language, the menu is built from the roles that need no login
            // and uses the stored names as its texts, as the tests check.
            Console.WriteLine("menu: " + users.GetRolebasedMenu(string.Empty, string.Empty));
            Console.WriteLine("languages: " + users.GetLanguageList().OuterXml);
            Console.WriteLine("modules and pages: " + users.GetRolebasedModulePages(userId, string.Empty).OuterXml);
        }

        // The id of the row that has that name.
        private static string Id(string sql, string name)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["eVidhanDb"].ConnectionString))
            {
                var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Name", name);
                conn.Open();
                // ExecuteScalar reads the first column of the first matching row, so a repeated
                // run finds whichever duplicate comes first; no match gives null and ToString
                // throws.
                return cmd.ExecuteScalar().ToString();
            }
        }

        private static void Print(string title, DataSet data)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in data.Tables[0].Rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            }
        }
    }
}
