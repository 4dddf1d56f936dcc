-- The tables and view that UserAdditions reads and writes.
create table mdepartment (DeptId nvarchar(50) primary key, DeptName nvarchar(200));
create table mUsers (UserId uniqueidentifier primary key default (newid()), FirstName nvarchar(100), LastName nvarchar(100),
    UserName nvarchar(100), Password nvarchar(100), DeptId nvarchar(50), AadarId nvarchar(20));
create table mRoles (RoleId uniqueidentifier primary key default (newid()), RoleName nvarchar(100), Description nvarchar(200),
    Requiredlogin bit);
create table tUserRoles (RoleId uniqueidentifier, UserID uniqueidentifier);
create table mModule (ModuleId uniqueidentifier primary key default (newid()), ModuleName nvarchar(100));
create table mpage (PageId uniqueidentifier primary key default (newid()), PageName nvarchar(100), Area nvarchar(100),
    Controller nvarchar(100), Action nvarchar(100));
create view mPages as select PageId, PageName,
    '/' || trim(Area) || '/' || trim(Controller) || '/' || trim(Action) as PageUrl from mpage;
create table tModuleDetails (ModuleID uniqueidentifier, PageID uniqueidentifier);
create table mMenu (MenuId uniqueidentifier primary key default (newid()), MenuName nvarchar(100), ParentId uniqueidentifier,
    Action nvarchar(100), ActionType nvarchar(50), ActionValue nvarchar(200), Controller nvarchar(100), Module nvarchar(100),
    MenuOrder int);
create table tMenuRoleDetails (MenuId uniqueidentifier, Type nvarchar(20), RoledUser uniqueidentifier);
create table tRoleDetails (ModuleID uniqueidentifier, Type nvarchar(20), RoleIDUserid uniqueidentifier);
create table Languages (Id uniqueidentifier primary key default (newid()), LanguageText nvarchar(100), Defaultlang bit);
create table LanguageText (TextId uniqueidentifier, LanguageId uniqueidentifier, PageName nvarchar(100), TextValue nvarchar(400));
create table LoginLogDetails (SessionID uniqueidentifier primary key, AccessTime datetime, LogoutTime datetime);
