USE [Secretary]
GO
UPDATE Version SET Major = 2023, Revision = 12
GO
