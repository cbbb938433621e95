/*
 * Tests the sheet tiling and validation rules of Job against worked sizes. They also check that
 * JobFile.Atomic changes the target only when its writer finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
namespace Galvebex.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Builds a job with one piece on the named paper, which defaults to "A4".
        /// </summary>
        private static Job With(Piece piece, string paper = "A4") { var job = new Job { Paper = paper }; job.Pieces.Add(piece); return job; }

        [Fact]
        public void SheetsTileThePiecesInsideTheMargin()
        {
            // Even a job with no pieces covers one sheet.
            Assert.Equal(1, new Job().Columns * new Job().Rows);
            // An A4 tile is 200 by 287 mm inside its 5 mm margin.
            var job = With(new Piece { Label = "a", Width = 200, Height = 287 });
            Assert.Equal(1, job.Columns * job.Rows);
            // One millimetre past the 200 by 287 tile in each direction needs two columns and two
            // rows.
            job.Pieces[0].Width = 201; job.Pieces[0].Height = 288;
            Assert.Equal(2, job.Columns); Assert.Equal(2, job.Rows);
            // A phone sheet has no margin, so the whole 210 mm width is one tile.
            job.MobileSheet = true; job.Pieces[0].Width = 210;
            Assert.Equal(1, job.Columns);
            job.Paper = "Carta";
            // "Carta" is the 215.9 by 279.4 mm sheet. On a phone sheet the tile takes the full
            // width.
            Assert.Equal(215.9, job.Sheet.Width); Assert.Equal(279.4, job.Sheet.Height); Assert.Equal(215.9, job.TileWidth);
        }

        public static IEnumerable<object[]> Broken()
        {
            // Only the listed paper names are accepted, so "Letter" is refused even though "Carta"
            // passes.
            yield return new object[] { With(new Piece { Label = "a", Width = 200, Height = 90 }, "Letter"), "Formato de pedido no compatible." };
            yield return new object[] { With(new Piece { Label = "a", Width = 1.9, Height = 90 }), "Revisa las medidas de los diseños." };
            // A quarter-turn count of 4 is refused rather than treated as no turn.
            yield return new object[] { With(new Piece { Label = "a", Width = 200, Height = 90, QuarterTurns = 4 }), "Revisa las medidas de los diseños." };
            yield return new object[] { With(new Piece { Label = null, Width = 200, Height = 90 }), "Revisa las medidas de los diseños." };
            // A 181-character label is refused, as is a null one above.
            yield return new object[] { With(new Piece { Label = new string('a', 181), Width = 200, Height = 90 }), "Revisa las medidas de los diseños." };
            // 9 columns by 8 rows; one millimetre to the left it is 8 by 8, which passes below.
            yield return new object[] { With(new Piece { Label = "a", X = 1401, Y = 2096, Width = 200, Height = 200 }), "El pedido supera las 64 hojas." };
        }

        [Theory, MemberData(nameof(Broken))]
        public void ValidateRefusesABrokenJob(Job job, string message)
        {
            // Validate reports each fault as an InvalidDataException whose message must match
            // exactly.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => job.Validate()).Message);
        }

        [Fact]
        public void ValidateAcceptsSixtyFourSheets() { With(new Piece { Label = "a", X = 1400, Y = 2096, Width = 200, Height = 200 }).Validate(); }

        [Fact]
        public void AtomicLeavesTheTargetWhenTheWriterFails()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var target = Path.Combine(folder, "pedido.galvebex");
                File.WriteAllText(target, "antes");
                // The writer gets a temporary path, writes part of the file and fails. Atomic
                // passes the IOException on.
                Assert.Throws<IOException>(() => JobFile.Atomic(target, temp => { File.WriteAllText(temp, "a medias"); throw new IOException("disco lleno"); }));
                Assert.Equal("antes", File.ReadAllText(target));
                // The old content survives, and no temporary file is left beside it.
                Assert.Equal(new[] { target }, Directory.GetFiles(folder));
                JobFile.Atomic(target, temp => File.WriteAllText(temp, "después"));
                Assert.Equal("después", File.ReadAllText(target));
                // A writer that finishes replaces the content, and again only the target remains.
                Assert.Equal(new[] { target }, Directory.GetFiles(folder));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
