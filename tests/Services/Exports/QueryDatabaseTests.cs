/*
 * Tests the export of analysed results to the local query database and queries against it. Each
 * accessor opens a database file in its own new temp directory, so tests share no records.
 * ExperToDbExporter writes one record per sample and assay, which gives four for the standard
 * experiment; queries return each record as a dictionary from column name to text. The Query
 * helper wraps one condition and turns the null that means no match into an empty array. The
 * overwrite test reuses one accessor across two exports to check the IDs and the confirm callback.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.DataQuery;
    using Xunit;

    /// <summary>
    /// The local query database (job 8): an analysed experiment exported to SQLite, queried back by
    /// conditions, and the same sample ids overwritten only after the confirm.
    /// </summary>
    public class QueryDatabaseTests
    {
        public QueryDatabaseTests()
        {
            ExportTestData.EnsureConfig();
        }

        private static DataAccessor NewAccessor()
        {
            return new DataAccessor(Path.Combine(ExportTestData.NewTempDir("linegene-db-"), "default.rdb"));
        }

        private static DataAccessor ExportedAccessor()
        {
            DataAccessor accessor = NewAccessor();
            // The standard experiment yields S1 and S2 with FAM and HEX each, which are IDs 1 to 4
            // in a new database.
            new ExperToDbExporter(ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute), accessor).Execute();
            return accessor;
        }

        private static Dictionary<string, string>[] Query(DataAccessor accessor, string name, string op, object value)
        {
            var result = accessor.Query(new[] { new QueryCond { Name = name, Operator = op, Value = value } });
            // accessor.Query returns null when nothing matches, as asserted below, so callers can
            // still use Length and Assert.Empty.
            return result == null ? new Dictionary<string, string>[0] : result.ToArray();
        }

        [Fact]
        public void Execute_StoresOneRecordPerSampleAndAssay()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            // 150 characters, longer than 100, checks that values are not cut short.
            string longName = new string('n', 150);
            exper.Samples[0].Set(KnownColumns.Name, longName);
            DataAccessor accessor = NewAccessor();

            new ExperToDbExporter(exper, accessor).Execute();

            // A null condition list returns every record, here ordered S1, S1, S2, S2.
            var records = accessor.Query(null).ToArray();
            Assert.Equal(new[] { "S1", "S1", "S2", "S2" }, records.Select(x => x[KnownColumns.SampleId]).ToArray());
            Dictionary<string, string> s1Fam = records.Single(x => x[KnownColumns.SampleId] == "S1" && x[KnownColumns.Dye] == "FAM");
            Assert.Equal("GeneA", s1Fam[KnownColumns.TestItem]);
            // Ct 20.123 is stored as text with two decimals.
            Assert.Equal("20.12", s1Fam[KnownColumns.Ct]);
            Assert.Equal(ConcentrationHelper.Format(1000), s1Fam[KnownColumns.CalculatedConcentration]);
            // A date-only sampling time is stored with a zero time part.
            Assert.Equal("2024-05-01 00:00:00", s1Fam[KnownColumns.SamplingTime]);
            // Well 0's FAM curve is 10 * cycle, so the values 0 to 90 are joined with commas.
            Assert.Equal("0,10,20,30,40,50,60,70,80,90", s1Fam[KnownColumns.Fluorescence]);
            // A value longer than 100 characters is kept whole.
            Assert.Equal(longName, s1Fam[KnownColumns.Name]);
            // Replicate wells of one sample are joined with ';'.
            Dictionary<string, string> s2Fam = records.Single(x => x[KnownColumns.SampleId] == "S2" && x[KnownColumns.Dye] == "FAM");
            // S2's replicates are well 1 (1, 11, …) then well 2 (2, 12, …).
            Assert.StartsWith("1,11,", s2Fam[KnownColumns.Fluorescence]);
            Assert.Contains(";2,12,", s2Fam[KnownColumns.Fluorescence]);
            // Without a Ct neither Ct nor concentration is stored.
            Dictionary<string, string> s2Hex = records.Single(x => x[KnownColumns.SampleId] == "S2" && x[KnownColumns.Dye] == "HEX");
            Assert.False(s2Hex.ContainsKey(KnownColumns.Ct));
            Assert.False(s2Hex.ContainsKey(KnownColumns.CalculatedConcentration));
        }

        [Fact]
        public void Query_ComparesByTheTypeOfTheValueAndCombinesConditions()
        {
            DataAccessor accessor = ExportedAccessor();

            Assert.Equal(2, Query(accessor, KnownColumns.SampleId, "=", "S2").Length);
            // Numbers compare as numbers: "7" >= 10 is false although "7" >= "10" as text.
            Assert.Equal(new[] { "S1", "S1" }, Query(accessor, KnownColumns.Age, ">=", 10).Select(x => x[KnownColumns.SampleId]).ToArray());
            // Only S2's FAM record passes: S1's 20.12 is lower, and HEX records hold no Ct.
            Assert.Equal("S2", Query(accessor, KnownColumns.Ct, ">", 25.0).Single()[KnownColumns.SampleId]);
            // The DateTime condition matches the stored "2024-05-03 00:00:00" of both S2 records.
            Assert.Equal(2, Query(accessor, KnownColumns.SamplingTime, "=", new DateTime(2024, 5, 3)).Length);
            // like matches a part of the value, with case.
            Assert.Equal(2, Query(accessor, KnownColumns.Name, "like", "Si").Length);
            Assert.Empty(Query(accessor, KnownColumns.Name, "like", "si"));
            Assert.Null(accessor.Query(new[] { new QueryCond { Name = KnownColumns.SampleId, Operator = "=", Value = "S9" } }));

            // Two conditions narrow the result to the one record that satisfies both.
            var both = accessor.Query(new[]
            {
                new QueryCond { Name = KnownColumns.SampleId, Operator = "=", Value = "S2" },
                new QueryCond { Name = KnownColumns.Dye, Operator = "=", Value = "HEX" },
            }).ToArray();
            Assert.Equal("HEX", both.Single()[KnownColumns.Dye]);

            // An operator that is not a plain comparison is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Query(accessor, KnownColumns.SampleId, "= 'S1' or 1 =", "S2"));
        }

        [Fact]
        public void Execute_OverwritesTheSameSampleIdsOnlyAfterTheConfirm()
        {
            DataAccessor accessor = ExportedAccessor();
            Assert.Equal(4, accessor.GetMaxID());
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            exper.Samples[0].Set(KnownColumns.Name, "Zhang Wu");
            string asked = null;

            // The callback receives the localized question; returning false writes nothing, so the
            // maximum ID stays 4 and the old name is still found.
            var declined = new ExperToDbExporter(exper, accessor) { OverwriteConfirm = x => { asked = x; return false; } };
            declined.Execute();

            Assert.Equal(I18nHelper.GetMessage("ConfirmOverwriteQueryDataWithSameSampleId"), asked);
            Assert.Equal(4, accessor.GetMaxID());
            Assert.Equal(2, Query(accessor, KnownColumns.Name, "=", "Zhang San").Length);

            // Once confirmed, the four records with these sample ids are replaced by new ones with
            // IDs 5 to 8, so the total stays 4.
            new ExperToDbExporter(exper, accessor) { OverwriteConfirm = x => true }.Execute();

            Assert.Equal(new[] { 5, 6, 7, 8 }, accessor.GetIDsBySampleIds(new[] { "S1", "S2" }).OrderBy(x => x).ToArray());
            Assert.Equal(4, accessor.Query(null).Count());
            Assert.Empty(Query(accessor, KnownColumns.Name, "=", "Zhang San"));
            Assert.Equal(2, Query(accessor, KnownColumns.Name, "=", "Zhang Wu").Length);
        }
    }
}
