-- Stand-in for the load-test results database's own tables (the columns the program uses), created in each new SQLite database.
CREATE TABLE LoadTestRun (LoadTestRunId int, LoadTestName nvarchar(255), Description nvarchar(255), StartTime datetime, RunDuration int, Outcome nvarchar(64))
GO
CREATE TABLE LoadTestRunInterval (LoadTestRunId int, TestRunIntervalId int, IntervalStartTime datetime, IntervalEndTime datetime)
GO
CREATE TABLE LoadTestPerformanceCounterCategory (LoadTestRunId int, CounterCategoryId int, MachineName nvarchar(255), CategoryName nvarchar(255))
GO
CREATE TABLE LoadTestPerformanceCounter (LoadTestRunId int, CounterCategoryId int, CounterId int, CounterName nvarchar(255))
GO
CREATE TABLE LoadTestPerformanceCounterInstance (LoadTestRunId int, CounterId int, InstanceId int, InstanceName nvarchar(255), CumulativeValue float)
GO
CREATE TABLE LoadTestPerformanceCounterSample (LoadTestRunId int, TestRunIntervalId int, InstanceId int, ComputedValue real, RawValue bigint, BaseValue bigint,
    CounterFrequency bigint, SystemFrequency bigint, SampleTimeStamp bigint, SampleTimeStamp100nSec bigint, CounterType int, ThresholdRuleResult smallint, ThresholdRuleMessageId int)
GO
