-- Schema of the PCrawler database: every crawled page is stored through ADD_URLS.
CREATE TABLE URLS (
    URL_STRING nvarchar(max) NOT NULL,
    WEB_PAGE varbinary(max) NULL,
    TARGET_URL nvarchar(max) NULL
);
GO

CREATE PROCEDURE ADD_URLS
    @URL_STRING nvarchar(max),
    @WEB_PAGE varbinary(max),
    @TARGET_URL nvarchar(max)
AS
    INSERT INTO URLS (URL_STRING, WEB_PAGE, TARGET_URL) VALUES (@URL_STRING, @WEB_PAGE, @TARGET_URL);
GO
