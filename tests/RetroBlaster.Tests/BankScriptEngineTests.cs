/*
 * Tests the bank script engine by parsing a script and replaying one phase of it, recording each
 * write the engine makes as text. Call reaches the engine's static methods by reflection and
 * unwraps their exceptions. Run chains Parse and then ExecutePhase, so a test sees either the
 * ordered writes or the engine's own message. The cases cover how expressions compute a byte,
 * which lines a phase replays, and which errors appear at parse time versus only when their phase
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RetroBlaster2._0._1;
using Xunit;

namespace RetroBlaster.Tests
{
    // BankScriptEngine is internal, so its public Parse and ExecutePhase are reached by name.
    public class BankScriptEngineTests
    {
        /// <summary>
        /// The type is found by its full name in the assembly that holds NesDumpConfigDialog. If it
        /// is renamed or moved, GetType returns null and every test fails inside Call.
        /// </summary>
        static readonly Type Engine = typeof(NesDumpConfigDialog).Assembly.GetType("RetroBlaster2._0._1.BankScriptEngine");

        /// <summary>
        /// Reflection wraps whatever the method throws in TargetInvocationException. Rethrowing the
        /// inner exception keeps its type, message and stack, so Assert.Throws&lt;Exception&gt;
        /// matches the engine's own exception.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            try { return Engine.GetMethod(name).Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// A write of 7 to 0x8000 is recorded as "8000=07", and the list keeps the order in which
        /// the engine calls the callback. The phase string must name a member of the nested Phase
        /// enum, or Enum.Parse throws.
        /// </summary>
        static List<string> Run(string script, string phase, int prgBank, int chrBank)
        {
            var writes = new List<string>();
            var program = Call("Parse", script);
            Call("ExecutePhase", Enum.Parse(Engine.GetNestedType("Phase"), phase), prgBank, chrBank, program,
                new Action<ushort, byte>((addr, val) => writes.Add(addr.ToString("X4") + "=" + val.ToString("X2"))));
            return writes;
        }

        /// <summary>
        /// The rows show the rules. Only the low byte is written (260 = 0x104 gives 0x04). A bare
        /// shift uses the whole bank (0x105 &gt;&gt; 1 = 0x82), but in parentheses the bank is cut
        /// to a byte first (0x05 &gt;&gt; 1 = 0x02). &lt;&lt; and &amp; bind tighter than | (3
        /// &lt;&lt; 1 | 0x80 = 0x86). Names match in any case.
        /// </summary>
        [Theory]
        [InlineData("WRITE $8000 0x80", 0, 0, 0x80)]
        [InlineData("write $8000 prg_bank", 260, 0, 0x04)]
        [InlineData("WRITE $8000 CHR_BANK", 0, 5, 0x05)]
        [InlineData("WRITE $8000 PRG_BANK >> 0x01", 0x105, 0, 0x82)]
        [InlineData("WRITE $8000 CHR_BANK >> 0x02", 0, 12, 0x03)]
        [InlineData("WRITE $8000 PRG_BANK << 0x01", 0x81, 0, 0x02)]
        [InlineData("WRITE $8000 CHR_BANK << 0x04", 0, 3, 0x30)]
        [InlineData("WRITE $8000 PRG_BANK | 0x80", 3, 0, 0x83)]
        [InlineData("WRITE $8000 CHR_BANK | 0x10", 0, 2, 0x12)]
        [InlineData("WRITE $8000 PRG_BANK & 0x0F", 0x1F, 0, 0x0F)]
        [InlineData("WRITE $8000 CHR_BANK & 0x03", 0, 6, 0x02)]
        [InlineData("WRITE $8000 ( PRG_BANK >> 0x01 )", 0x105, 0, 0x02)]
        [InlineData("WRITE $8000 (0x80 & PRG_BANK) << 0x01", 0x80, 0, 0x00)]
        [InlineData("WRITE $8000 0x80 | PRG_BANK << 0x01", 3, 0, 0x86)]
        [InlineData("WRITE $8000 0x0F & CHR_BANK | 0x40", 0, 0x35, 0x45)]
        [InlineData("WRITE $8000 PRG_BANK >> 0x01 >> 0x01", 8, 0, 0x02)]
        [InlineData("WRITE $8000 0x80 | PRG_BANK", 3, 0, 0x83)]
        [InlineData("WRITE $8000 PRG_BANK | CHR_BANK", 1, 6, 0x07)]
        [InlineData("WRITE $8000 (CHR_BANK)", 0, 9, 0x09)]
        [InlineData("WRITE $8000 0x80 >> 0x02", 0, 0, 0x20)]
        public void EachValueFormGivesItsByteForTheBank(string line, int prgBank, int chrBank, int expected)
        {
            Assert.Equal(new[] { "8000=" + expected.ToString("X2") }, Run("PRG:\n" + line, "Prg", prgBank, chrBank));
        }

        [Fact]
        public void APhaseReplaysOnlyItsOwnLinesInOrderAndMmc1WriteSendsFiveBits()
        {
            // For Prg, both PRG sections run in order, and the init and FINISH lines do not.
            // MMC1WRITE sends 0x13 = 10011 binary as five one-bit writes, lowest bit first. Ram
            // has no section, so nothing is written.
            string script = "# header\r\ninit:\r\nWRITE $A000 0x01\r\n\r\nPRG:\r\n  WRITE $8000 PRG_BANK\r\nCHR:\r\n" +
                            "WRITE $C000 CHR_BANK\r\nprg:\r\nMMC1WRITE $E000 0x13\r\nFINISH:\r\nWRITE $A000 0x00";
            Assert.Equal(new[] { "8000=07", "E000=01", "E000=01", "E000=00", "E000=00", "E000=01" }, Run(script, "Prg", 7, 9));
            Assert.Equal(new[] { "C000=09" }, Run(script, "Chr", 7, 9));
            Assert.Empty(Run(script, "Ram", 7, 9));
        }

        [Theory]
        [InlineData("PRG:\n\nBOGUS:", "Line 3: Unknown section 'BOGUS'.")]
        [InlineData("# comment\nWRITE $8000 0x01", "Line 2: Instruction outside of a section.")]
        [InlineData("PRG:\nREAD $8000 0x01", "Line 2: Only WRITE and MMC1WRITE are supported.")]
        [InlineData("PRG:\nWRITE $8000", "Line 2: Invalid WRITE syntax.")]
        [InlineData("PRG:\nWRITE 8000 0x01", "Line 2: Address must start with '$'.")]
        [InlineData("PRG:\nWRITE $10000 0x01", "Line 2: Invalid hex address.")]
        [InlineData("PRG:\nWRITE $8000 0x100", "Line 2: Invalid hex byte.")]
        [InlineData("PRG:\nWRITE $8000 BANK", "Line 2: Invalid expression.")]
        [InlineData("PRG:\nWRITE $8000 PRG_BANK & 15", "Line 2: Value must use 0x prefix.")]
        [InlineData("PRG:\nWRITE $8000 BANK >> 0x01", "Line 2: Invalid shift variable.")]
        [InlineData("PRG:\nWRITE $8000 BANK << 0x01", "Line 2: Invalid shift variable.")]
        [InlineData("PRG:\nWRITE $8000 BANK & 0x01", "Line 2: Invalid mask variable.")]
        [InlineData("PRG:\nWRITE $8000 BANK | 0x01", "Line 2: Invalid OR variable.")]
        public void ParseRejectsABadLineWithItsNumber(string script, string message)
        {
            // Assert.Throws<Exception> matches System.Exception exactly, so a subclass would fail
            // the test.
            Assert.Equal(message, Assert.Throws<Exception>(() => Call("Parse", script)).Message);
        }

        [Theory]
        [InlineData("( PRG_BANK", "Line 3: Mismatched parentheses.")]
        [InlineData("PRG_BANK )", "Line 3: Mismatched parentheses.")]
        [InlineData("PRG_BANK ^ 0x01", "Line 3: Invalid token '^'.")]
        [InlineData("0x01 0x02", "Line 3: Bad expression.")]
        [InlineData("PRG_BANK &", "Line 3: Bad expression.")]
        [InlineData("( 0xZZ ) | 0x01", "Line 3: Invalid hex byte.")]
        public void ABadExpressionThrowsWithItsLineOnlyWhenItsPhaseRuns(string expr, string message)
        {
            string script = "PRG:\n# comment\nWRITE $8000 " + expr;
            Assert.Empty(Run(script, "Chr", 0, 0));
            Assert.Equal(message, Assert.Throws<Exception>(() => Run(script, "Prg", 1, 0)).Message);
        }
    }
}
