-- 示例数据：用户 admin/admin123 属于角色“系统管理员”，guest/guest123 不属于任何角色
insert into IEDP_Roles (ID, RoleName) values (1, '系统管理员');
insert into IEDP_Users (ID, UserName, password, salt, login) values
    (1, 'admin', '17-2E-CA-8E-F9-49-C3-03-F6-1B-26-53-1B-0E-46-68', 'Xk3vQ9pL2aE=', 'N'),
    (2, 'guest', 'ED-4C-B3-0E-62-EF-82-D7-61-02-02-87-68-72-94-7D', 'Rt7mW1zN8bU=', 'N');
insert into IEDP_UserRole (UserID, RoleID) values (1, 1);
insert into iedp_modules (modulecode, modulename, CataGuid, isdispinnavbar, shortcutformenuitem, parentcode, islastlevel, TaxType, redenorder) values
    ('01', '系统管理', '', 1, '系统管理(&S)', '', 0, '0', 1),
    ('0101', '用户管理', '', 1, '用户管理(&U)', '01', 1, '0', 1),
    ('0102', '修改口令', '', 1, '修改口令(&P)', '01', 1, '0', 2),
    ('02', '日常业务', '', 1, '日常业务(&D)', '', 0, '0', 2),
    ('0201', '凭证录入', '', 0, '凭证录入(&V)', '02', 1, '0', 1);
insert into iedp_rolemodule (RoleID, modulecode) values (1, '0101'), (1, '0102'), (1, '0201');
