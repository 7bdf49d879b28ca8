-- The table APIAgentService writes its driver version to at start: one row.
CREATE TABLE [Sys_Status] ([driver_version] NVARCHAR(50) NULL);
INSERT INTO [Sys_Status] ([driver_version]) VALUES (NULL);
