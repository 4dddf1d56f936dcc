/*
 * Exercises UserAdditions end to end against the database behind the eVidhanDb connection string.
 * Each test checks what a call stored, either through the lists it returns or through direct SQL.
 * xUnit creates a new instance, and so a new UserAdditions, for each test. The database, however,
 * is shared and is not cleared between tests, so each test uses its own names and ids. Rows that
 * UserAdditions has no method for, such as role links, translations, languages and login records,
 * are written with the Sql helper.
 */
namespace TelvaLia.DBClass.Tests
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Xml;
    using Xunit;

    public class UserAdditionsTests
    {
        private readonly UserAdditions users = new UserAdditions();

        [Fact]
        public void DepartmentIsAddedListedAndDeleted()
        {
            Assert.True(users.InsertDept("D1", "Finance"));
            // The stored name comes back with a leading space, so the expected text carries one,
            // while the key column DeptId matches exactly.
            Assert.Equal(" Finance", Find(users.GetAllDepartment(), "DeptId", "D1")["DeptName"]);
            Assert.True(users.DeleteDepartment("D1"));
            Assert.Null(Find(users.GetAllDepartment(), "DeptId", "D1"));
        }

        [Fact]
        public void UserIsAddedAndListed()
        {
            Assert.True(users.InsertUser("Ravi", "Kumar", "ravi", "pw", "D2", "111122223333"));
            Assert.Equal("111122223333", Find(users.GetAllUser(), "UserName", "ravi")["AadarId"]);
        }

        [Fact]
        public void RoleIsAddedListedAndDeleted()
        {
            Assert.True(users.InsertRole("Auditor", "Reads the books"));
            Assert.Equal("Reads the books", Find(users.GetAllRole(), "RoleName", " Auditor")["Description"]);
            Assert.True(users.DeleteRole("Auditor"));
            Assert.Null(Find(users.GetAllRole(), "RoleName", " Auditor"));
        }

        [Fact]
        public void UserRoleShowsItsModulesAndPages()
        {
            string[] ids = UserWithRole("editor");
            Assert.True(users.InsertModule("Reports"));
            Assert.True(users.InsertPage("Monthly", "Reports", "Month", "Show"));
            string moduleId = Sql("select ModuleId from mModule where ModuleName = @p0", " Reports");
            string pageId = Sql("select PageId from mpage where PageName = @p0", " Monthly");
            Assert.True(users.InsertModulePage(moduleId, pageId));
            // Grants the module to the role by a tRoleDetails row of Type 'Role'; without it the
            // user's role would list no modules.
            Sql("insert into tRoleDetails (ModuleID, Type, RoleIDUserid) values (@p0, 'Role', @p1)", moduleId, ids[1]);

            var user = users.GetRolebasedModulePages(ids[0], string.Empty).DocumentElement;
            Assert.Equal("editor", user.GetAttribute("UserName"));
            Assert.Equal(ids[1], user.SelectSingleNode("Role/@RoleId").Value);
            var module = (XmlElement)user.SelectSingleNode("Role/Modules/Module");
            Assert.Equal(moduleId, module.GetAttribute("ModuleId"));
            var page = (XmlElement)module.SelectSingleNode("Pages/Page");
            Assert.Equal(pageId, page.GetAttribute("PageId"));
            // The URL joins the second, third and fourth InsertPage arguments with slashes:
            // Reports, Month and Show give /Reports/Month/Show.
            Assert.Equal("/Reports/Month/Show", page.GetAttribute("PageUrl"));
            // Ten further calls must each still find the user, so a call that only works once
            // fails here.
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal("editor", users.GetRolebasedModulePages(ids[0], string.Empty).DocumentElement.GetAttribute("UserName"));
            }
        }

        [Fact]
        public void RoleBasedMenuNestsItemsWithTranslatedTexts()
        {
            string[] ids = UserWithRole("viewer");
            Assert.True(users.InsertMenu("Home", Guid.Empty.ToString(), "Index"));
            string topId = Sql("select MenuId from mMenu where MenuName = @p0", " Home");
            Assert.True(users.InsertMenu("News", topId, "News"));
            // Only the top item is granted to the role; News has to appear because it hangs under
            // Home through its parent id.
            Sql("insert into tMenuRoleDetails (MenuId, Type, RoledUser) values (@p0, 'Role', @p1)", topId, ids[1]);
            Sql("insert into Languages (LanguageText, Defaultlang) values (@p0, '0')", "Deutsch");
            string languageId = Sql("select Id from Languages where LanguageText = @p0", "Deutsch");
            // A translation is keyed by menu id, language id and page name 'Menu'; for that
            // language Home shows Start, while News, which has no row, keeps its stored name.
            Sql("insert into LanguageText (TextId, LanguageId, PageName, TextValue) values (@p0, @p1, 'Menu', @p2)", topId, languageId, "Start");

            var menu = new XmlDocument();
            menu.LoadXml(users.GetRolebasedMenu(ids[0], languageId));
            var top = (XmlElement)menu.SelectSingleNode("/Menu/menuitem");
            Assert.Equal(topId, top.GetAttribute("id"));
            Assert.Equal("Start", top.GetAttribute("text"));
            Assert.Equal(" News", ((XmlElement)top.SelectSingleNode("menuitem")).GetAttribute("text"));
            menu.LoadXml(users.GetRolebasedMenu(ids[0], string.Empty));
            Assert.Equal(" Home", menu.SelectSingleNode("/Menu/menuitem/@text").Value);
        }

        [Fact]
        public void LanguageListNamesTheDefault()
        {
            // Defaultlang '1' marks the default language, whose id the list reports as
            // default-lng; languages inserted by direct SQL keep their names without a leading
            // space.
            Sql("insert into Languages (LanguageText, Defaultlang) values (@p0, '1')", "English");
            Sql("insert into Languages (LanguageText, Defaultlang) values (@p0, '0')", "Hindi");
            string englishId = Sql("select Id from Languages where LanguageText = @p0", "English");

            var list = users.GetLanguageList().DocumentElement;
            Assert.Equal(englishId, list.GetAttribute("default-lng"));
            Assert.Equal(englishId, list.SelectSingleNode("lng[@name='English']/@id").Value);
            Assert.NotNull(list.SelectSingleNode("lng[@name='Hindi']"));
        }

        [Fact]
        public void SessionTimesOutOnlyWhenIdleLongerThanSessiontime()
        {
            string fresh = Guid.NewGuid().ToString(), idle = Guid.NewGuid().ToString();
            // Access times are written as current-culture text, 5 and 30 minutes back, so the
            // timeout limit must lie between them for both checks to pass.
            Sql("insert into LoginLogDetails (SessionID, AccessTime) values (@p0, @p1)", fresh, DateTime.Now.AddMinutes(-5).ToString());
            Sql("insert into LoginLogDetails (SessionID, AccessTime) values (@p0, @p1)", idle, DateTime.Now.AddMinutes(-30).ToString());

            // Eleven checks on the fresh session must all report no timeout, and each check must
            // refresh its access time, which the next lines confirm is within a minute of now.
            for (int i = 0; i < 11; i++)
            {
                Assert.False(users.CheckSessionTime(fresh));
            }

            var accessTime = Convert.ToDateTime(Sql("select AccessTime from LoginLogDetails where SessionID = @p0", fresh));
            Assert.True(DateTime.Now - accessTime < TimeSpan.FromMinutes(1));
            Assert.True(users.CheckSessionTime(idle));
            // A timed-out session must get a LogoutTime recorded.
            Assert.NotNull(Sql("select LogoutTime from LoginLogDetails where SessionID = @p0", idle));
        }

        [Fact]
        public void InvalidInputIsRefused()
        {
            Assert.True(users.InsertDept("D3", "Stores"));
            // A second department with the same DeptId is refused with false.
            Assert.False(users.InsertDept("D3", "Stores again"));
            // Ids that are not GUIDs give false instead of an exception, and an unparsable session
            // id counts as timed out.
            Assert.False(users.InsertUserRole("no guid", Guid.NewGuid().ToString()));
            Assert.False(users.InsertMenu("Lost", "no guid", "Index"));
            Assert.True(users.CheckSessionTime("no guid"));
        }

        [Fact]
        public void MenuWithoutUserComesFromTheRoleThatNeedsNoLogin()
        {
            Assert.True(users.InsertRole("Guest", "Not logged in"));
            // Requiredlogin '0' marks the role that serves visitors who are not logged in.
            Sql("update mRoles set Requiredlogin = '0' where RoleName = @p0", " Guest");
            Assert.True(users.InsertMenu("Welcome", Guid.Empty.ToString(), "Welcome"));
            string menuId = Sql("select MenuId from mMenu where MenuName = @p0", " Welcome");
            string roleId = Find(users.GetAllRole(), "RoleName", " Guest")["RoleId"].ToString();
            Sql("insert into tMenuRoleDetails (MenuId, Type, RoledUser) values (@p0, 'Role', @p1)", menuId, roleId);

            var menu = new XmlDocument();
            menu.LoadXml(users.GetRolebasedMenu(string.Empty, string.Empty));
            Assert.Equal(" Welcome", menu.SelectSingleNode("/Menu/menuitem/@text").Value);
        }

        // Adds a user and a role of the same name and gives the user that role; returns their ids.
        private string[] UserWithRole(string name)
        {
            Assert.True(users.InsertUser(name, "Test", name, "pw", "D9", "999988887777"));
            Assert.True(users.InsertRole(name, name));
            string userId = Find(users.GetAllUser(), "UserName", name)["UserId"].ToString();
            // Roles are listed with a leading space, so the lookup adds one to the given name.
            string roleId = Find(users.GetAllRole(), "RoleName", " " + name)["RoleId"].ToString();
            Assert.True(users.InsertUserRole(userId, roleId));
            return new[] { userId, roleId };
        }

        private static DataRow Find(DataSet data, string column, string value)
        {
            // SingleOrDefault gives null when no row matches and throws when several do, which is
            // why names must stay unique in the shared database.
            return data.Tables[0].Rows.Cast<DataRow>().SingleOrDefault(row => row[column].ToString() == value);
        }

        private static string Sql(string sql, params string[] values)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["eVidhanDb"].ConnectionString))
            {
                var cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }

                conn.Open();
                // A missing row and a result that is not a string both give null.
                return cmd.ExecuteScalar() as string;
            }
        }
    }
}
