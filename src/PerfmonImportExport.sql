-- The program's own objects in the load-test results database, used by PerfmonImportClass.
-- Run once against that database, for example: sqlcmd -S SERVER -d LoadTest2010 -i PerfmonImportExport.sql

-- Counter names of an import, bulk-copied here by WriteCounterInfoDataToDatabase.
CREATE TABLE TSL_StagingTableForPerfmonImports (
    instanceId int NOT NULL,
    machineName nvarchar(255) NOT NULL,
    categoryName nvarchar(255) NOT NULL,
    counterName nvarchar(255) NOT NULL,
    instanceName nvarchar(255) NOT NULL,
    cumulativeValue float NULL
)
GO

-- One row: the run's first interval start and last interval end, its highest ids in use (0 where
-- there is none), the length of its intervals in seconds and how many intervals it has.
CREATE PROCEDURE TSL_prc_GetStartingValuesForImportingPerfmon @RunId int
AS
SELECT
    (SELECT MIN(IntervalStartTime) FROM LoadTestRunInterval WHERE LoadTestRunId = @RunId) AS FirstIntervalTime,
    (SELECT MAX(IntervalEndTime) FROM LoadTestRunInterval WHERE LoadTestRunId = @RunId) AS LastIntervalTime,
    (SELECT COALESCE(MAX(CounterCategoryId), 0) FROM LoadTestPerformanceCounterCategory WHERE LoadTestRunId = @RunId) AS CounterCategoryId,
    (SELECT COALESCE(MAX(CounterId), 0) FROM LoadTestPerformanceCounter WHERE LoadTestRunId = @RunId) AS CounterId,
    (SELECT COALESCE(MAX(InstanceId), 0) FROM LoadTestPerformanceCounterInstance WHERE LoadTestRunId = @RunId) AS InstanceId,
    (SELECT MAX(DATEDIFF(second, IntervalStartTime, IntervalEndTime)) FROM LoadTestRunInterval WHERE LoadTestRunId = @RunId) AS IntervalSpan,
    (SELECT COUNT(*) FROM LoadTestRunInterval WHERE LoadTestRunId = @RunId) AS IntervalQty
GO

-- Turns the staged rows into the run's counter categories (one per machine and category), counters
-- (one per category and counter name) and instances (with the staged instanceId, which the samples
-- already carry), numbered after the run's highest ids; then empties the staging table.
CREATE PROCEDURE TSL_prc_UpdatePerfmonTablesFromImport @RunId int
AS
INSERT INTO LoadTestPerformanceCounterCategory (LoadTestRunId, CounterCategoryId, MachineName, CategoryName)
SELECT @RunId,
    (SELECT COALESCE(MAX(CounterCategoryId), 0) FROM LoadTestPerformanceCounterCategory WHERE LoadTestRunId = @RunId)
        + ROW_NUMBER() OVER (ORDER BY s.machineName, s.categoryName),
    s.machineName, s.categoryName
FROM (SELECT DISTINCT machineName, categoryName FROM TSL_StagingTableForPerfmonImports) AS s;

INSERT INTO LoadTestPerformanceCounter (LoadTestRunId, CounterCategoryId, CounterId, CounterName)
SELECT @RunId, c.CounterCategoryId,
    (SELECT COALESCE(MAX(CounterId), 0) FROM LoadTestPerformanceCounter WHERE LoadTestRunId = @RunId)
        + ROW_NUMBER() OVER (ORDER BY c.CounterCategoryId, s.counterName),
    s.counterName
FROM (SELECT DISTINCT machineName, categoryName, counterName FROM TSL_StagingTableForPerfmonImports) AS s
JOIN LoadTestPerformanceCounterCategory AS c
    ON c.LoadTestRunId = @RunId AND c.MachineName = s.machineName AND c.CategoryName = s.categoryName;

INSERT INTO LoadTestPerformanceCounterInstance (LoadTestRunId, CounterId, InstanceId, InstanceName, CumulativeValue)
SELECT @RunId, k.CounterId, s.instanceId, s.instanceName, s.cumulativeValue
FROM TSL_StagingTableForPerfmonImports AS s
JOIN LoadTestPerformanceCounterCategory AS c
    ON c.LoadTestRunId = @RunId AND c.MachineName = s.machineName AND c.CategoryName = s.categoryName
JOIN LoadTestPerformanceCounter AS k
    ON k.LoadTestRunId = @RunId AND k.CounterCategoryId = c.CounterCategoryId AND k.CounterName = s.counterName;

DELETE FROM TSL_StagingTableForPerfmonImports;
GO
