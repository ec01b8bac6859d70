/*
 * Turns a line-based banking script into instructions grouped by section, then replays one
 * section's instructions for given PRG and CHR bank numbers. Each instruction becomes one or more
 * address/byte writes sent to an action the caller supplies. Parse tracks the current section
 * header, reads the WRITE or MMC1WRITE keyword, a $-prefixed address and a value. ParseExpression
 * sorts the value into a fixed mode with a byte parameter, or keeps its raw tokens for later
 * evaluation. ExecutePhase and CheckPhases take the list that Parse returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RetroBlaster2._0._1
{
    /// <summary>
    /// Holds no state: every member is static, and the instruction list returned by Parse is the
    /// only thing carried from one call to the next.
    /// </summary>
    internal class BankScriptEngine
    {
        /// <summary>
        /// A section header is matched case-insensitively against INIT, PRG, CHR, RAM and FINISH,
        /// and each instruction takes the phase of the nearest header above it.
        /// </summary>
        public enum Phase { Init, Prg, Chr, Ram, Finish }
        /// <summary>
        /// Write sends the value once. Mmc1Write sends the low five bits of the value one at a time
        /// to the same address, least significant bit first, each as 0 or 1.
        /// </summary>
        public enum Op { Write, Mmc1Write }

        /// <summary>
        /// Each mode except Expression and Constant combines one bank number with Param: Shift
        /// shifts right, ShiftLeft shifts left and keeps the low 8 bits, Or and Mask apply bitwise
        /// OR and AND.
        /// </summary>
        public enum ValueMode
        {
            Expression,       // EX:  WRITE $8000 (0x80 & PRG_BANK) << 0x01
            Constant,         // WRITE $C000 0x80
            PrgBank,          // WRITE $8000 PRG_BANK
            ChrBank,          // WRITE $8000 CHR_BANK
            PrgBankShift,
            ChrBankShift,
            PrgBankShiftLeft,
            ChrBankShiftLeft,
            PrgBankOr,
            ChrBankOr,
            PrgBankMask,
            ChrBankMask
        }
        /// <summary>
        /// ExprTokens is set only in Expression mode and Param only in the other modes; Param stays
        /// 0 for PrgBank and ChrBank.
        /// </summary>
        public class ScriptInstruction
        {
            /// <summary>
            /// Parentheses are already split into their own tokens and case is kept; tokens are
            /// uppercased only when evaluated.
            /// </summary>
            public string[] ExprTokens;
            public Phase Phase;
            public ushort Address;
            public ValueMode Mode;
            public byte Param;
            /// <summary>
            /// One-based and counting blank and comment lines, so errors raised later during
            /// evaluation still point at the script line.
            /// </summary>
            public int LineNumber;
            public Op Operation;
        }

        


        /// <summary>
        /// Throws at the first bad line, with its one-based number: unknown section, instruction
        /// before any header, unknown keyword, fewer than two fields, bad address or bad value.
        /// Instructions keep file order, and empty text yields an empty list.
        /// </summary>
        public static List<ScriptInstruction> Parse(string scriptText)
        {
            var list = new List<ScriptInstruction>();
            Phase? current = null;

            // Splitting on "\r\n" before "\n" accepts both CRLF and LF endings without leaving a
            // stray '\r' on the line.
            var lines = scriptText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                var raw = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Only a whole line starting with '#' is skipped; '#' text after an instruction is
                // not removed and becomes value tokens.
                if (raw.StartsWith("#")) continue; // comment

                
                // Any line ending in ':' is treated as a header, so an instruction line ending in
                // a colon fails as an unknown section.
                if (raw.EndsWith(":"))
                {
                    var section = raw.Substring(0, raw.Length - 1).Trim().ToUpperInvariant();
                    if (section == "INIT") current = Phase.Init;
                    else if (section == "PRG") current = Phase.Prg;
                    else if (section == "CHR") current = Phase.Chr;
                    else if (section == "RAM") current = Phase.Ram;
                    else if (section == "FINISH") current = Phase.Finish;
                    else throw new Exception($"Line {i + 1}: Unknown section '{section}'.");
                    continue;
                }

                if (current == null)
                    throw new Exception($"Line {i + 1}: Instruction outside of a section.");

                Op op;
                string rest;

                // The keyword must be followed by a space, and Substring removes the keyword
                // together with that space.
                if (raw.StartsWith("WRITE ", StringComparison.OrdinalIgnoreCase))
                {
                    op = Op.Write;
                    rest = raw.Substring(6).Trim();
                }
                else if (raw.StartsWith("MMC1WRITE ", StringComparison.OrdinalIgnoreCase))
                {
                    op = Op.Mmc1Write;
                    rest = raw.Substring(10).Trim();
                }
                else
                {
                    throw new Exception($"Line {i + 1}: Only WRITE and MMC1WRITE are supported.");
                }
                       
                // Fields are split on spaces only, so a tab stays inside a token.
                var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 2)
                    throw new Exception($"Line {i + 1}: Invalid WRITE syntax.");

                ushort address = ParseHexU16(parts[0], i + 1);

                // Padding the parentheses lets "(PRG_BANK & 0x1F) | 0x80" become the tokens (
                // PRG_BANK & 0x1F ) | 0x80, while operators must still be separated by spaces.
                var exprParts = string.Join(" ", parts.Skip(1).ToArray())
                                      .Replace("(", " ( ")
                                      .Replace(")", " ) ")
                                      .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // The returned instruction has only Mode, Param or ExprTokens filled in; the lines
                // below add the address, phase, line number and operation.
                var instr = ParseExpression(exprParts, i + 1);

                instr.Address = address;
                instr.Phase = current.Value;
                instr.LineNumber = i + 1;
                instr.Operation = op;
                list.Add(instr);
            }

            return list;
        }

        /// <summary>
        /// A single token must be a 0x constant, PRG_BANK or CHR_BANK. Three tokens of the form
        /// bank, operator, 0x value become a fixed mode. Any other shape is stored unchecked as an
        /// Expression.
        /// </summary>
        private static ScriptInstruction ParseExpression(string[] parts, int lineNumber)
        {
            var si = new ScriptInstruction();
            // 1. TOKEN ONLY 
            if (parts.Length == 1)
            {
                string token = parts[0].ToUpperInvariant();

                if (token.StartsWith("0X"))
                {
                    si.Mode = ValueMode.Constant;
                    si.Param = ParseHexByte(token, lineNumber);
                }
                else if (token == "PRG_BANK")
                    si.Mode = ValueMode.PrgBank;
                else if (token == "CHR_BANK")
                    si.Mode = ValueMode.ChrBank;
                else
                    throw new Exception($"Line {lineNumber}: Invalid expression.");

                return si;
            }

            // 3. Simple binary: "<token> <op> <0xNN>". A constant on the left, a bank on the right
            // or a bracketed value goes on to the general form below.
            if (parts.Length == 3 && parts[0] != "(" && !parts[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && parts[2].ToUpperInvariant() != "PRG_BANK" && parts[2].ToUpperInvariant() != "CHR_BANK")
            {
                string left = parts[0].ToUpperInvariant();
                string opToken = parts[1];
                string hexTok = parts[2].ToUpperInvariant();

                // The value is checked before the operator, so "PRG_BANK + 5" fails here and never
                // reaches the general form.
                if (!hexTok.StartsWith("0X"))
                    throw new Exception($"Line {lineNumber}: Value must use 0x prefix.");

                // For example, "PRG_BANK >> 0x01" gives PrgBankShift with Param 1, so bank 5 later
                // yields 2.
                byte val = ParseHexByte(hexTok, lineNumber);

                // --- SHIFTS ---
                if (opToken == ">>")
                {
                    if (left == "PRG_BANK") si.Mode = ValueMode.PrgBankShift;
                    else if (left == "CHR_BANK") si.Mode = ValueMode.ChrBankShift;
                    else throw new Exception($"Line {lineNumber}: Invalid shift variable.");

                    si.Param = val;
                    return si;
                }

                // --- MASK ---
                if (opToken == "&")
                {
                    if (left == "PRG_BANK") si.Mode = ValueMode.PrgBankMask;
                    else if (left == "CHR_BANK") si.Mode = ValueMode.ChrBankMask;
                    else throw new Exception($"Line {lineNumber}: Invalid mask variable.");

                    si.Param = val;
                    return si;
                }

                // --- SHIFT LEFT ---
                if (opToken == "<<")
                {
                    if (left == "PRG_BANK") si.Mode = ValueMode.PrgBankShiftLeft;
                    else if (left == "CHR_BANK") si.Mode = ValueMode.ChrBankShiftLeft;
                    else throw new Exception($"Line {lineNumber}: Invalid shift variable.");

                    si.Param = val;
                    return si;
                }
                // --- OR ---
                if (opToken == "|")
                {
                    if (left == "PRG_BANK") si.Mode = ValueMode.PrgBankOr;
                    else if (left == "CHR_BANK") si.Mode = ValueMode.ChrBankOr;
                    else throw new Exception($"Line {lineNumber}: Invalid OR variable.");

                    si.Param = val;
                    return si;
                }
                // Any other operator → continue to general expression parsing
            }

            // 4. Complex expression → store tokens for postfix evaluation
            si.Mode = ValueMode.Expression;
            // Expression tokens are not validated here; bad tokens or brackets surface only when
            // ExecutePhase or CheckPhases evaluates them.
            si.ExprTokens = parts; // raw infix tokens
            return si;
        }

        /// <summary>
        /// TryParse in HexNumber style takes bare hex digits after the '$', so "$8000" gives 0x8000
        /// while "$0x8000" and "$10000" both throw.
        /// </summary>
        private static ushort ParseHexU16(string s, int line)
        {
            if (!s.StartsWith("$"))
                throw new Exception($"Line {line}: Address must start with '$'.");

            ushort v;
            if (!ushort.TryParse(s.Substring(1),
                                 NumberStyles.HexNumber,
                                 CultureInfo.InvariantCulture,
                                 out v))
                throw new Exception($"Line {line}: Invalid hex address.");

            return v;
        }

        /// <summary>
        /// The prefix check ignores case, and the remaining digits must fit a byte: "0x0FF" gives
        /// 255, while "0x100" and a bare "0x" throw.
        /// </summary>
        private static byte ParseHexByte(string s, int line)
        {
            if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Line {line}: Data byte must start with '0x'.");

            byte v;
            if (!byte.TryParse(s.Substring(2),
                               NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture,
                               out v))
                throw new Exception($"Line {line}: Invalid hex byte.");

            return v;
        }



        /// <summary>
        /// An expression is checked only when it is evaluated, so a job evaluates the phases it
        /// runs once with bank 0 and no writes, before any serial traffic: a bad one throws here.
        /// </summary>
        public static void CheckPhases(IEnumerable<ScriptInstruction> instructions, params Phase[] phases)
        {
            // Bank 0 and a write action that does nothing let every instruction in the listed
            // phases evaluate, and the values are discarded.
            foreach (var phase in phases)
                ExecutePhase(phase, 0, 0, instructions, (addr, val) => { });
        }

        /// <summary>
        /// Instructions of the requested phase run in list order. Bank numbers are cast to byte, so
        /// a PRG bank of 300 in PrgBank mode writes 44, since 0x12C becomes 0x2C.
        /// </summary>
        public static void ExecutePhase(Phase phase,
                                int prgBank,
                                int chrBank,
                                IEnumerable<ScriptInstruction> instructions,
                                Action<ushort, byte> writeAction)
        {
            foreach (var ins in instructions.Where(i => i.Phase == phase))
            {
                byte value = 0;

                switch (ins.Mode)
                {
                    case ValueMode.Expression:
                        value = EvaluateExpression(ins.ExprTokens, prgBank, chrBank, ins.LineNumber);
                        break;
                    case ValueMode.Constant:
                        value = ins.Param;
                        break;

                    case ValueMode.PrgBank:
                        value = (byte)prgBank;
                        break;

                    case ValueMode.ChrBank:
                        value = (byte)chrBank;
                        break;

                    case ValueMode.PrgBankShift:
                        // C# uses only the low five bits of an int shift count, so a Param of 33
                        // shifts by 1.
                        value = (byte)(prgBank >> ins.Param);
                        break;

                    case ValueMode.ChrBankShift:
                        value = (byte)(chrBank >> ins.Param);
                        break;

                    case ValueMode.PrgBankMask:
                        value = (byte)(prgBank & ins.Param);
                        break;

                    case ValueMode.ChrBankMask:
                        value = (byte)(chrBank & ins.Param);
                        break;
                    case ValueMode.PrgBankShiftLeft:
                        // For example, bank 9 shifted left by 0x05 is 288 (0x120), which keeps
                        // only 0x20.
                        value = (byte)((prgBank << ins.Param) & 0xFF);
                        break;

                    case ValueMode.ChrBankShiftLeft:
                        value = (byte)((chrBank << ins.Param) & 0xFF);
                        break;
                    case ValueMode.PrgBankOr:
                        value = (byte)(prgBank | ins.Param);
                        break;

                    case ValueMode.ChrBankOr:
                        value = (byte)(chrBank | ins.Param);
                        break;
                }

                if (ins.Operation == Op.Write)
                {
                    writeAction(ins.Address, value);
                }
                else if (ins.Operation == Op.Mmc1Write)
                {
                    // For example, value 0x0D (binary 01101) gives the writes 1, 0, 1, 1, 0 in
                    // that order, and bits 5 to 7 are dropped.
                    for (int i = 0; i < 5; i++)
                    {
                        byte bit = (byte)((value >> i) & 1);
                        writeAction(ins.Address, bit);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the infix tokens to postfix with the shunting-yard method, then evaluates them
        /// on a stack. Shifts bind tightest, then &amp;, then |, and all are left-associative.
        /// Every intermediate result is cut to 8 bits, so (PRG_BANK &lt;&lt; 0x04) &gt;&gt; 0x04
        /// with bank 0x1F gives 0xF0, then 0x0F.
        /// </summary>
        private static byte EvaluateExpression(string[] tokens, int prgBank, int chrBank, int lineNumber)
        {
            // Convert infix → postfix (Shunting Yard)
            var output = new List<string>();
            var ops = new Stack<string>();

            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i].ToUpperInvariant();

                // Any token starting with 0X counts as an operand here; bad hex digits are found
                // only during evaluation.
                if (t == "PRG_BANK" || t == "CHR_BANK" || t.StartsWith("0X"))
                {
                    output.Add(t);
                    continue;
                }

                if (t == "(")
                {
                    ops.Push(t);
                    continue;
                }

                if (t == ")")
                {
                    while (ops.Count > 0 && ops.Peek() != "(")
                        output.Add(ops.Pop());

                    // The count check runs before Pop so an unmatched ')' throws instead of
                    // popping an empty stack; the Pop also drops the matching '('.
                    if (ops.Count == 0 || ops.Pop() != "(")
                        throw new Exception($"Line {lineNumber}: Mismatched parentheses.");
                    continue;
                }

                // operators
                if (!IsOperator(t))
                    throw new Exception($"Line {lineNumber}: Invalid token '{t}'.");

                // The IsOperator test stops at a '(', so operators inside brackets are not popped
                // past their group. Using >= pops equal precedence first, for example "0x80 >>
                // 0x01 >> 0x02" shifts by 1 and then by 2.
                while (ops.Count > 0 &&
                    IsOperator(ops.Peek()) &&
                    Precedence(ops.Peek()) >= Precedence(t))
                {
                    output.Add(ops.Pop());
                }

                ops.Push(t);
            }

            while (ops.Count > 0)
            {
                string op = ops.Pop();
                // Only an unclosed '(' can remain on the stack here, because every ')' is consumed
                // when it is read.
                if (op == "(" || op == ")")
                    throw new Exception($"Line {lineNumber}: Mismatched parentheses.");
                output.Add(op);
            }

            // ---- Evaluate postfix ----
            Stack<int> stack = new Stack<int>();

            for (int i = 0; i < output.Count; i++)
            {
                string tok = output[i];

                if (tok == "PRG_BANK")
                {
                    // Bank numbers are cut to their low byte before use, matching the byte casts
                    // in ExecutePhase.
                    stack.Push(prgBank & 0xFF);
                }
                else if (tok == "CHR_BANK")
                {
                    stack.Push(chrBank & 0xFF);
                }
                else if (tok.StartsWith("0X"))
                {
                    byte hexVal = ParseHexByte(tok, lineNumber);
                    stack.Push((byte)hexVal);
                }
                else
                {
                    // An operator without two operands, such as a leading "&" or a trailing
                    // "PRG_BANK |", throws here.
                    if (stack.Count < 2)
                        throw new Exception($"Line {lineNumber}: Bad expression.");

                    // The right operand is popped first, so a and b keep their written order,
                    // which matters for the shifts.
                    int b = stack.Pop();
                    int a = stack.Pop();
                    int result;

                    switch (tok)
                    {
                        case "&": result = a & b; break;
                        case "|": result = a | b; break;
                        case "<<": result = a << b; break;
                        case ">>": result = a >> b; break;
                        default:
                            throw new Exception($"Line {lineNumber}: Unsupported operator '{tok}'.");
                    }

                    stack.Push(result & 0xFF);
                }
            }

            // Two operands with no operator between them, as in "( PRG_BANK ) 0x01", leave two
            // values and throw.
            if (stack.Count != 1)
                throw new Exception($"Line {lineNumber}: Bad expression.");

            return (byte)(stack.Pop() & 0xFF);
        }

        private static bool IsOperator(string t)
        {
            return t == "&" || t == "|" || t == "<<" || t == ">>";
        }

        /// <summary>
        /// Returns 0 for a non-operator, but the callers test IsOperator first, so that value is
        /// never compared.
        /// </summary>
        private static int Precedence(string op)
        {
            if (op == "<<" || op == ">>") return 3;
            if (op == "&") return 2;
            if (op == "|") return 1;
            return 0;
        }

    }
}
