/*
 * Wraps SQL Server reads and writes for departments, users, roles, modules, pages, menus and
 * languages, and turns the role-based data into XML for callers. Each public method opens its own
 * connections from the one stored connection string, runs its command and closes them. Write
 * methods return true when the command ran and false when any exception was caught. The menu path
 * runs through several methods: GetRolebasedMenu calls AddMenuData, which calls GetMenuData and
 * GetLanguageText for each level and then recurses on every returned menu row.
 * GetRolebasedModulePages and GetLanguageList build their XML in a single pass instead.
 */
namespace TelvaLia.DBClass
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Web.Configuration;
    using System.Xml;

    public class UserAdditions
    {
        /// <summary>
        /// Read once per instance when the object is built. If the named entry is absent,
        /// ConnectionStrings returns null and construction throws a NullReferenceException before
        /// any method can run.
        /// </summary>
        private string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["eVidhanDb"].ConnectionString;

        /// <summary>
        /// Adds one department row. Any failure, such as a duplicate key or a lost connection, is
        /// swallowed and reported only as false.
        /// </summary>
        public bool InsertDept(string Deptcode, string Deptname)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Insert into mdepartment(DeptId,DeptName) Values(@DeptId, @DeptName)", sqlConn);
                st.Parameters.AddWithValue("@DeptId", Deptcode ?? string.Empty);
                // The name is stored with one leading space, and a null name becomes a single
                // space. Later lookups by name must include that space.
                st.Parameters.AddWithValue("@DeptName", " " + Deptname);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Delete Departmentdetails
        /// </summary>
        /// <param name="Deptcode"></param>
        /// <returns></returns>
        public bool DeleteDepartment(string Deptcode)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Delete from  mdepartment  where deptid = @DeptId", sqlConn);
                // Deletes by id only. A code that matches no row still runs without error and
                // returns true.
                st.Parameters.AddWithValue("@DeptId", Deptcode ?? string.Empty);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Get All Department details
        /// </summary>
        /// <returns></returns>
        public DataSet GetAllDepartment()
        {
            // The adapter opens the closed connection for Fill and closes it again, so no explicit
            // Open or Close is needed. The whole table lands in ds.Tables[0], and exceptions reach
            // the caller.
            SqlConnection sqlConn = new SqlConnection(connectionString);
            DataSet ds = new DataSet();
            SqlCommand cmd = new SqlCommand("select * from mdepartment", sqlConn);
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Stores a user row with the password exactly as passed in. Only null guards are applied,
        /// so nothing is checked for format or duplicates here.
        /// </summary>
        public bool InsertUser(string FirstName, string LastName, string UserName, string password, string Deptcode, string Aadarno)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Insert into mUsers(FirstName,LastName,UserName,password,DeptId,AadarId) Values(@FirstName, @LastName, @UserName, @Password, @DeptId, @AadarId)", sqlConn);
                // FirstName gets the same leading space as the other name columns, while the
                // remaining fields are stored as given.
                st.Parameters.AddWithValue("@FirstName", " " + FirstName);
                st.Parameters.AddWithValue("@LastName", LastName ?? string.Empty);
                st.Parameters.AddWithValue("@UserName", UserName ?? string.Empty);
                st.Parameters.AddWithValue("@Password", password ?? string.Empty);
                st.Parameters.AddWithValue("@DeptId", Deptcode ?? string.Empty);
                st.Parameters.AddWithValue("@AadarId", Aadarno ?? string.Empty);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Get All User details
        /// </summary>
        /// <returns></returns>
        public DataSet GetAllUser()
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            DataSet ds = new DataSet();
            SqlCommand cmd = new SqlCommand("select * from mUsers", sqlConn);
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            // Same pattern as GetAllDepartment: one unfiltered table in Tables[0], and errors are
            // not caught.
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Returns true when the session counts as expired, and in that case stamps LogoutTime.
        /// Otherwise it refreshes AccessTime and returns false, so each call made within the limit
        /// slides the window forward.
        /// </summary>
        public bool CheckSessionTime(string Sessionid)
        {
            var sqlConn = new SqlConnection(connectionString);
            var sqlConnupdate = new SqlConnection(connectionString);
            var sqlConnupdatetime = new SqlConnection(connectionString);
            try
            {
                // A malformed or null Sessionid throws here. The catch below then reports the
                // session as expired.
                Guid sessionGUID = new Guid(Sessionid);
                sqlConn.Open();
                var st = new SqlCommand("Select AccessTime from LoginLogDetails  where SessionID ='" + sessionGUID + "'", sqlConn);
                int result = 0;
                var Sessiontime = 0;
                // The limit is in minutes. A missing or non-numeric setting leaves Sessiontime at
                // 0, and then any gap of one full minute or more counts as expired.
                string Timeval = WebConfigurationManager.AppSettings["Sessiontime"];
                if (!string.IsNullOrEmpty(Timeval))
                {
                    int.TryParse(Timeval, out Sessiontime);
                }
                var objReader = st.ExecuteReader();
                if (objReader.Read())
                {
                    DateTime Timenow = DateTime.Now;
                    DateTime DBTime = Convert.ToDateTime(objReader["AccessTime"]);
                    // The gap is whole minutes, truncated. For example, AccessTime 10:00:00 and
                    // now 10:25:40 give 25.67, which becomes 25. With no matching row, result
                    // stays 0.
                    result = (int)(Timenow - DBTime).TotalMinutes;
                }
                sqlConn.Close();
                // The comparison is strict. With Sessiontime 20, a gap of 20 minutes still
                // refreshes the session, and only 21 or more expires it.
                if (result > Sessiontime)
                {
                    sqlConnupdatetime.Open();
                    var stTimeUpdate =
                        new SqlCommand(
                            "update LoginLogDetails set LogoutTime='" + DateTime.Now + "'  where SessionID ='" +
                            sessionGUID + "'",
                            sqlConnupdatetime);
                    stTimeUpdate.ExecuteNonQuery();
                    sqlConnupdatetime.Close();
                    return true;
                }
                // This path is reached when the session is still within its limit, or when no row
                // was found and result stayed 0. In the no-row case the update touches nothing.
                sqlConnupdate.Open();
                var stUpdate =
                    new SqlCommand(
                        "update LoginLogDetails set AccessTime='" + DateTime.Now + "'  where SessionID ='" +
                        sessionGUID + "'",
                        sqlConnupdate);
                stUpdate.ExecuteNonQuery();
                sqlConnupdate.Close();
                return false;
            }
            catch
            {
                // Every failure, including parse or database errors, is treated as an expired
                // session.
                sqlConn.Close();
                return true;
            }
        }

        /// <summary>
        /// Adds a new Role
        /// </summary>
        /// <param name="RoleName"></param>
        /// <param name="Description"></param>
        /// <returns></returns>
        public bool InsertRole(string RoleName, string Description)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Insert into mRoles(RoleName,Description) Values(@RoleName, @Description)", sqlConn);
                // The leading space added here matches the one DeleteRole adds, so a role inserted
                // as "X" can be removed with "X".
                st.Parameters.AddWithValue("@RoleName", " " + RoleName);
                st.Parameters.AddWithValue("@Description", Description ?? string.Empty);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Delete Role
        /// </summary>
        /// <param name="RoleName"></param>
        /// <returns></returns>
        public bool DeleteRole(string RoleName)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Delete from  mRoles  where RoleName = @RoleName", sqlConn);
                // Prepends the same space InsertRole stored. Without it the equality test would
                // miss every inserted role name.
                st.Parameters.AddWithValue("@RoleName", " " + RoleName);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Get AllRole
        /// </summary>
        /// <returns></returns>
        public DataSet GetAllRole()
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            DataSet ds = new DataSet();
            SqlCommand cmd = new SqlCommand("select * from mRoles", sqlConn);
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            // Returns the roles table unfiltered in Tables[0].
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Links a user to a role by id. Both ids are trimmed and parsed as GUIDs first, so null or
        /// malformed input fails before the insert and is reported as false.
        /// </summary>
        public bool InsertUserRole(string UserId, string Roleid)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                Guid guidRId = new Guid(Roleid.Trim());
                Guid guidUserId = new Guid(UserId.Trim());
                // The parsed GUIDs are written into the command text in their standard hyphenated
                // form.
                SqlCommand st = new SqlCommand("Insert into tUserRoles(RoleId,UserID) Values('" + guidRId + "','" + guidUserId + "')", sqlConn);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        public bool InsertModule(string ModuleName)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Insert into mModule(ModuleName) Values(@ModuleName)", sqlConn);
                // Module names get the same leading space as the other name columns.
                st.Parameters.AddWithValue("@ModuleName", " " + ModuleName);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        public bool InsertPage(string PageName, string Area, string Controller, string action)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                SqlCommand st = new SqlCommand("Insert into mpage(PageName,Area,Controller,action) Values(@PageName, @Area, @Controller, @Action)", sqlConn);
                // All four page fields get a leading space, so anything that matches on Area,
                // Controller or action sees the padded value.
                st.Parameters.AddWithValue("@PageName", " " + PageName);
                st.Parameters.AddWithValue("@Area", " " + Area);
                st.Parameters.AddWithValue("@Controller", " " + Controller);
                st.Parameters.AddWithValue("@Action", " " + action);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        public bool InsertModulePage(string ModuleId, string PageId)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                // Same trim-then-parse rule as InsertUserRole. Invalid ids return false and no row
                // is written.
                Guid guidModuleId = new Guid(ModuleId.Trim());
                Guid guidPageId = new Guid(PageId.Trim());
                SqlCommand st = new SqlCommand("Insert into tModuleDetails(ModuleID,PageID) Values('" + guidModuleId + "','" + guidPageId + "')", sqlConn);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        public bool InsertMenu(string menuname, string Parentid, string action)
        {
            SqlConnection sqlConn = new SqlConnection(connectionString);
            try
            {
                sqlConn.Open();
                // Parentid is parsed without trimming. A null or unparsable value throws and is
                // reported as false.
                Guid guidparent = new Guid(Parentid);
                SqlCommand st = new SqlCommand("Insert into mMenu(MenuName,ParentId,action) Values(@MenuName,'" + guidparent + "', @Action )", sqlConn);
                st.Parameters.AddWithValue("@MenuName", " " + menuname);
                st.Parameters.AddWithValue("@Action", action ?? string.Empty);
                st.ExecuteNonQuery();
                sqlConn.Close();
                return true;
            }
            catch
            {
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns the menu tree for the user and language as an XML string rooted at Menu.
        /// Recursion starts from Guid.Empty, which GetMenuData treats as the top level.
        /// </summary>
        public string GetRolebasedMenu(string userid, string Languageid)
        {
            XmlDocument returnDoc = new XmlDocument();
            try
            {
                returnDoc.LoadXml("<Menu/>");
                if (returnDoc.DocumentElement != null)
                {
                    // AddMenuData fills the tree in place, nesting one menuitem element per menu
                    // row under its parent.
                    AddMenuData(ref returnDoc, returnDoc.DocumentElement, Guid.Empty, userid,
                        Languageid);
                }
                return returnDoc.OuterXml;
            }
            catch
            {
            }
            // On any exception the XML built so far is returned, so callers may get a partial or
            // empty Menu element rather than an error.
            return returnDoc.OuterXml;
        }
        /// <summary>
        /// Builds an lngs document listing every language. The default language id goes on the
        /// root, and each language becomes an lng child.
        /// </summary>
        public XmlDocument GetLanguageList()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            // DocumentElement is still null at this point, so the declaration is simply appended
            // as the first node.
            xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
            try
            {
                xmlDoc.AppendChild(xmlDoc.CreateElement("lngs"));
                SqlConnection sqlConn = new SqlConnection(connectionString);
                SqlConnection sqlConnDefaultLang = new SqlConnection(connectionString);
                sqlConnDefaultLang.Open();
                // Uses its own connection because this reader stays open while the adapter below
                // fills from sqlConn.
                SqlCommand objComDefaultLang = new SqlCommand("select Languages.id, Languages.languagetext from languages where Languages.Defaultlang=1", sqlConnDefaultLang);
                var objReaderDefaultLang = objComDefaultLang.ExecuteReader();

                // Only the first default row is used. With no default row, the default-lng
                // attribute is omitted.
                if (objReaderDefaultLang.Read())
                {
                    xmlDoc.DocumentElement.SetAttribute("default-lng", objReaderDefaultLang["id"].ToString());
                }
                SqlDataAdapter da = new SqlDataAdapter();
                SqlCommand sqlcmd = new SqlCommand("select Languages.id, Languages.languagetext from Languages", sqlConn);
                DataTable Dt = new DataTable();
                da.SelectCommand = sqlcmd;
                // Fill opens and closes sqlConn itself.
                da.Fill(Dt);
                foreach (DataRow row in Dt.Rows)
                {

                    var Lang = xmlDoc.CreateElement("lng");
                    Lang.SetAttribute("id", row["id"].ToString());
                    // Language names are trimmed, while ids are written as stored.
                    Lang.SetAttribute("name", row["languagetext"].ToString().Trim());
                    xmlDoc.DocumentElement.AppendChild(Lang);

                }
                sqlConnDefaultLang.Close();
                return xmlDoc;
            }
            catch
            {
            }
            // After a failure, callers receive whatever elements were added before it.
            return xmlDoc;
        }

        /// <summary>
        /// Appends one menuitem per child row of parentID under ParentElement, then recurses with
        /// each row's MenuId as the new parent. Recursion stops at a menu with no child rows.
        /// </summary>
        private void AddMenuData(ref XmlDocument returnDoc, XmlElement ParentElement, Guid parentID, string userid, string languageid)
        {
            Guid guid;
            // A blank user id becomes Guid.Empty, which GetMenuData treats as a visitor with no
            // login.
            if (string.IsNullOrWhiteSpace(userid))
            {
                guid = Guid.Empty;
            }
            else
            {
                guid = new Guid(userid);
            }
            Guid guidlangid;
            // Only an empty string maps to Guid.Empty. A null languageid throws in the Guid
            // constructor, and GetRolebasedMenu then returns the tree built so far.
            if (languageid == "")
            {
                guidlangid = Guid.Empty;
            }
            else { guidlangid = new Guid(languageid); }
            // Both ids are parsed again on every recursive call, because the recursion passes the
            // original strings down.
            var dataTable = GetMenuData(parentID, guid, guidlangid);
            Guid menuid = new Guid();
            foreach (DataRow row in dataTable.Rows)
            {
                XmlElement menuItemElem = returnDoc.CreateElement("menuitem");
                if (menuItemElem != null)
                {
                    menuid = new Guid(row["MenuId"].ToString());
                    ParentElement.AppendChild(menuItemElem);
                    menuItemElem.SetAttribute("id", row["MenuId"].ToString());
                    // Falls back to the stored MenuName when no translation exists for this menu
                    // and language.
                    var menutext = GetLanguageText(menuid, guidlangid, "Menu", row["MenuName"].ToString());
                    menuItemElem.SetAttribute("text", menutext);
                    menuItemElem.SetAttribute("action", row["Action"].ToString());
                    menuItemElem.SetAttribute("actiontype", row["ActionType"].ToString());
                    menuItemElem.SetAttribute("actionvalue", row["ActionValue"].ToString());
                    menuItemElem.SetAttribute("controller", row["Controller"].ToString());
                    menuItemElem.SetAttribute("module", row["Module"].ToString());
                }
                // Recurses even for rows that have no child menus. That call just gets an empty
                // table and adds nothing.
                AddMenuData(ref returnDoc, menuItemElem, menuid, userid, languageid);

            }
        }

        /// <summary>
        /// Looks up translated text for one item by text id, language and PageName (passed as
        /// Type). Only the first match is used, and menuname is the fallback.
        /// </summary>
        private string GetLanguageText(Guid Id, Guid LanguageId, string Type, string menuname)
        {
            var sqlConn = new SqlConnection(connectionString);
            // Both GUIDs are inserted into the command text, while only PageName is passed as a
            // parameter.
            var st = new SqlCommand("select TextValue from LanguageText where LanguageText.TextId='" + Id + "' and LanguageText.LanguageId='" + LanguageId + "' and LanguageText.PageName = @PageName", sqlConn);
            st.Parameters.AddWithValue("@PageName", Type ?? string.Empty);
            sqlConn.Open();
            var objReader = st.ExecuteReader();
            var menuText = string.Empty;
            if (objReader.Read())
            {
                menuText = objReader["TextValue"].ToString();
            }
            else
            {
                menuText = menuname;
            }
            sqlConn.Close();
            return menuText;
        }
        /// <summary>
        /// Returns the menu rows for one tree level. The top level is filtered by a single role,
        /// while deeper levels return every child of the parent with no role check. Exceptions are
        /// rethrown to the caller.
        /// </summary>
        private DataTable GetMenuData(Guid parentID, Guid Userid, Guid Languageid)
        {
            SqlConnection sqlConn;
            SqlConnection sqlConnRole;
            try
            {
                sqlConn = new SqlConnection(connectionString);
                sqlConnRole = new SqlConnection(connectionString);
                sqlConn.Open();
                sqlConnRole.Open();
                DataTable dt = new DataTable();
                SqlCommand st = new SqlCommand();
                // A role is only resolved at the top level. Nested menus inherit access from their
                // visible parent.
                if (parentID == Guid.Empty)
                {
                    // Without a user id, the query picks roles that do not require login.
                    if (Userid == Guid.Empty)
                    {
                        st = new SqlCommand("select mRoles.roleid,mRoles.rolename from mRoles where mroles.Requiredlogin=0", sqlConn);
                    }
                    if (Userid == Guid.Empty && Languageid == Guid.Empty)
                    {
                        st = new SqlCommand("select mRoles.roleid,mRoles.rolename from mRoles where mroles.Requiredlogin=0", sqlConn);
                    }
                    // With a user id, the user's roles are found through tUserRoles. This replaces
                    // any command set above.
                    if (Userid != Guid.Empty)
                    {
                        st = new SqlCommand("select mUsers.userid,mUsers.Username,mRoles.roleid,mRoles.rolename from mUsers,mRoles,tUserRoles where musers.userid =tuserroles.UserID and mroles.RoleId=tUserRoles.Roleid and musers.userid ='" + Userid + "'", sqlConn);
                    }

                    // The reader stays open on sqlConn while the menu query runs on sqlConnRole. A
                    // second connection is needed because one connection cannot run another
                    // command while a reader is open on it.
                    var objReader = st.ExecuteReader();
                    // Only the first role row is read. If no role matches, dt stays empty and the
                    // menu has no items.
                    if (objReader.Read())
                    {
                        Guid roleid = new Guid(objReader["roleid"].ToString());


                        // Menus are linked to the role through tMenuRoleDetails rows of Type
                        // 'Role', restricted to this parent and sorted by MenuOrder.
                        SqlCommand st2 = new SqlCommand("select mMenu.MenuId, mMenu.MenuName,mMenu.action,mMenu.ActionType,mMenu.Actionvalue,mMenu.Controller,mMenu.Module from mMenu,tMenuRoleDetails where mMenu.MenuId =tMenuRoleDetails.MenuId and tMenuRoleDetails.Type='Role' and tMenuRoleDetails.RoledUser= '" + roleid + "' and mmenu.parentid='" + parentID + "' order by MenuOrder", sqlConnRole);

                        SqlDataAdapter da = new SqlDataAdapter();
                        dt.Clear();
                        da.SelectCommand = st2;
                        da.Fill(dt);
                    }

                }
                else
                {
                    // Child levels skip tMenuRoleDetails entirely and are also sorted by
                    // MenuOrder.
                    SqlCommand st2 = new SqlCommand("select mMenu.MenuId, mMenu.MenuName,mMenu.action,mMenu.ActionType,mMenu.Actionvalue,mMenu.Controller,mMenu.Module from mMenu where mmenu.parentid='" + parentID + "' order by MenuOrder", sqlConnRole);
                    SqlDataAdapter da = new SqlDataAdapter();
                    dt.Clear();
                    da.SelectCommand = st2;
                    da.Fill(dt);
                }
                sqlConn.Close();
                sqlConnRole.Close();
                return dt;
            }
            catch (Exception)
            {
                // Rethrows with the original stack, so failures surface in GetRolebasedMenu's
                // catch.
                throw;
            }
        }

        /// <summary>
        /// Builds a User &gt; Role &gt; Modules &gt; Module &gt; Pages &gt; Page tree for the first
        /// role found for the user. Any failure returns a document holding only the XML
        /// declaration.
        /// </summary>
        public XmlDocument GetRolebasedModulePages(string userid, string LanguageId)
        {
            XmlDocument document = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = document.CreateXmlDeclaration("1.0", "utf-8", null);
            document.InsertBefore(xmldecl, document.DocumentElement);
            try
            {
                XmlElement ParentElement = document.CreateElement("User");
                SqlConnection sqlConn = new SqlConnection(connectionString);
                SqlConnection sqlConnModules = new SqlConnection(connectionString);
                SqlConnection sqlConnPages = new SqlConnection(connectionString);
                DataTable dtrole = new DataTable();
                DataTable dtPages = new DataTable();

                // A null or malformed userid throws here, before any connection opens.
                var UserGuid = new Guid(userid.Trim());
                sqlConn.Open();
                sqlConnModules.Open();
                // Three connections are opened because the user reader stays open while the module
                // and page queries run.
                sqlConnPages.Open();
                var st = new SqlCommand("select mUsers.userid,mUsers.Username,mRoles.roleid,mRoles.rolename from mUsers,mRoles,tUserRoles where musers.userid =tuserroles.UserID and mroles.RoleId=tUserRoles.Roleid and musers.userid ='" + UserGuid + "'", sqlConn);
                var objReader = st.ExecuteReader();
                XmlElement RoleElement = document.CreateElement("Role");
                XmlNode Modules = document.CreateElement("Modules");
                // When the user has no role row, no attributes or children are added, and an empty
                // User element is returned.
                if (objReader.Read())
                {
                    ParentElement.SetAttribute("Userid", objReader["userid"].ToString());
                    // The direct string casts throw if Username or rolename is NULL. The catch
                    // then discards the whole tree.
                    ParentElement.SetAttribute("UserName", (string)objReader["Username"]);

                    Guid roleid = new Guid(objReader["roleid"].ToString());
                    RoleElement.SetAttribute("RoleId", objReader["roleid"].ToString());
                    RoleElement.SetAttribute("RoleName", (string)objReader["rolename"]);
                    // Modules are tied to the role through tRoleDetails rows of Type 'Role'.
                    SqlCommand stRole = new SqlCommand("select mModule.Moduleid, mModule.ModuleName from mModule,tRoleDetails where mModule.ModuleId =tRoleDetails.ModuleID and tRoleDetails.Type='Role' and tRoleDetails.RoleIDUserid= '" + roleid + "'", sqlConnModules);
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = stRole;
                    da.Fill(dtrole);
                    foreach (DataRow rowRole in dtrole.Rows)
                    {
                        Guid Moduleid = new Guid(rowRole["Moduleid"].ToString());
                        XmlElement ModuleElement = document.CreateElement("Module");
                        ModuleElement.SetAttribute("ModuleId", rowRole["Moduleid"].ToString());
                        ModuleElement.SetAttribute("ModuleName", rowRole["ModuleName"].ToString());

                        XmlNode Pages = document.CreateElement("Pages");
                        SqlCommand stPages = new SqlCommand("select mPages.PageId, mPages.PageName,mpages.Pageurl from mPages,tModuleDetails where mPages.PageId =tModuleDetails.PageId         and  tModuleDetails.ModuleID= '" + Moduleid + "'", sqlConnPages);
                        da.SelectCommand = stPages;
                        // The shared page table is cleared before each fill, so each module lists
                        // only its own pages.
                        dtPages.Clear();
                        da.Fill(dtPages);
                        foreach (DataRow rowPages in dtPages.Rows)
                        {
                            var PageElement = document.CreateElement("Page");
                            PageElement.SetAttribute("PageId", rowPages["PageId"].ToString());
                            PageElement.SetAttribute("PageName", rowPages["PageName"].ToString());
                            PageElement.SetAttribute("PageUrl", rowPages["Pageurl"].ToString());
                            Pages.AppendChild(PageElement);
                        }
                        ModuleElement.AppendChild(Pages); Modules.AppendChild(ModuleElement);
                        // Appending the same Modules and Role nodes on every pass just moves them
                        // to the same place, so each appears once. They are attached only when at
                        // least one module exists.
                        RoleElement.AppendChild(Modules);
                        ParentElement.AppendChild(RoleElement);
                    }
                }
                sqlConn.Close();
                sqlConnModules.Close();
                sqlConnPages.Close();
                // The User element is attached only after every query has finished.
                document.AppendChild(ParentElement);
                return document;
            }
            catch
            {
            }
            // Reached only after an exception. By then the User element was never attached, so
            // only the declaration remains.
            return document;
        }
    }
}
