/*
 * Compiles EEL source text into a delegate of type Func<double[], double>. Lex turns the text into
 * tokens, a recursive-descent parser builds a tree of Node records, and Generate turns that tree
 * into a LINQ expression tree, which is then compiled. Compile sets the parser state, _tokens and
 * _at, before parsing starts, and each parse method moves _at forward as it consumes tokens. Plain
 * variables become elements of the array passed to the delegate, at indices fixed at compile time
 * by the context. Registers and memory blocks are reached through context objects embedded as
 * constants. Syntax errors throw EelException; questionable constructs only add a warning.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// Turns EEL code into expression trees and compiles them. The numeric rules: there is only
/// one type, a 64-bit float; true is any value that isn't (nearly) zero and produces 1.0;
/// variables do not need declaring; unknown functions produce 0 rather than an error.
/// </summary>
public sealed class EelCompiler
{
    /// <summary>Values no further from zero than this count as false.</summary>
    private const double CloseEnough = 1e-5;

    /// <summary>A loop can never spin away longer than this, however large its count is.</summary>
    private const int MaxLoopCount = 1048576;

    /// <summary>
    /// Supplies variable indices, memory blocks, registers and custom functions. The indices baked
    /// in by Variable come from this context, so the array later passed to the delegate has to
    /// follow the same numbering.
    /// </summary>
    private readonly EelContext _context;
    /// <summary>
    /// When Compile is given a list, this is that same list, so warnings collect in it.
    /// </summary>
    private readonly List<string> _warnings;
    /// <summary>
    /// The lambda's only parameter; every variable other than a register is read and written as an
    /// element of this array.
    /// </summary>
    private readonly ParameterExpression _values = Expression.Parameter(typeof(double[]), "values");

    /// <summary>
    /// The token list always ends with an End token, and no parse method consumes End apart from
    /// the final Expect in Compile, which keeps Peek and Next inside the list.
    /// </summary>
    private List<Token> _tokens = [];
    private int _at;

    /// <summary>
    /// Private constructor; compilers exist only for the duration of one Compile call.
    /// </summary>
    private EelCompiler(EelContext context, List<string> warnings)
    {
        _context = context;
        _warnings = warnings;
    }

    /// <summary>Compiles a block of EEL code; unusual things found along the way are added to warnings.</summary>
    public static EelCode Compile(string source, EelContext context, List<string>? warnings = null)
    {
        // With no list supplied, warnings go into a fresh list that nobody reads.
        var compiler = new EelCompiler(context, warnings ?? new());
        compiler._tokens = Lex(source);
        compiler._at = 0;
        // With End as the only closer, ParseSequence can return only at End, so the Expect that
        // follows just consumes it.
        var node = compiler.ParseSequence(TokenKind.End);
        compiler.Expect(TokenKind.End);

        // The compiled delegate works on the caller's array in place. For example, if x has index
        // 3, "x = 2" stores 2.0 in values[3] and returns 2.0.
        var body = Expression.Lambda<Func<double[], double>>(compiler.Generate(node), compiler._values).Compile();
        return new(body, context);
    }

    #region Lexing

    /// <summary>
    /// Value is meaningful only for Number tokens, and Text for the other kinds. Position is a
    /// zero-based offset that error messages print plus one.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, double Value, int Position);

    /// <summary>
    /// Lex also uses End as its "not a single-character token" result.
    /// </summary>
    private enum TokenKind { Number, Name, Operator, OpenParen, CloseParen, OpenBracket, CloseBracket, Comma, Semicolon, Question, Colon, End }

    /// <summary>Longest first, so == isn't read as two = signs.</summary>
    private static readonly string[] Operators =
    [
        "===", "!==", "==", "!=", "<=", ">=", "&&", "||",
        "+=", "-=", "*=", "/=", "%=", "^=", "|=", "&=",
        "+", "-", "*", "/", "%", "^", "<", ">", "=", "!", "|", "&", "~"
    ];

    /// <summary>
    /// Single pass over the text. Each branch either consumes characters and continues or throws,
    /// and an End token is always appended last.
    /// </summary>
    private static List<Token> Lex(string source)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < source.Length)
        {
            var c = source[i];
            var start = i;

            if (char.IsWhiteSpace(c)) { i++; continue; }
            // A line comment stops at the newline without consuming it; the whitespace branch then
            // takes the newline.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] != '\n') i++;
                continue;
            }
            // An unclosed block comment swallows the rest of the source without an error.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                var close = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? source.Length : close + 2;
                continue;
            }

            // A '.' that isn't followed by a digit falls through to the operator lookup, which has
            // no '.', so it throws.
            if (char.IsDigit(c) || (c == '.' && i + 1 < source.Length && char.IsDigit(source[i + 1])))
            {
                tokens.Add(new(TokenKind.Number, "", ReadNumber(source, ref i), start));
                continue;
            }

            // $pi and the like.
            if (c == '$')
            {
                // The name is matched case-insensitively. An unrecognised name, or a bare '$',
                // gives 0 without a warning.
                i++;
                var begin = i;
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_')) i++;
                var value = source[begin..i].ToLowerInvariant() switch { "pi" => 3.141592653589793, "e" => 2.718281828459045, "phi" => 1.618033988749895, _ => 0.0 };
                tokens.Add(new(TokenKind.Number, "", value, start));
                continue;
            }

            // g_ marks whether variables are per frame or shared between the motion, pixel and wave scripts,
            // a distinction nothing here relies on, so it's simply part of the name.
            if (char.IsLetter(c) || c == '_')
            {
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_' || source[i] == '.')) i++;
                // Names are lowercased, which makes variables and function names case-insensitive.
                // Dots are allowed after the first character, so "q1.x" is one name.
                tokens.Add(new(TokenKind.Name, source[start..i].ToLowerInvariant(), 0, start));
                continue;
            }

            // Handles the punctuation characters that are always a token on their own.
            var single = c switch
            {
                '(' => TokenKind.OpenParen, ')' => TokenKind.CloseParen,
                '[' => TokenKind.OpenBracket, ']' => TokenKind.CloseBracket,
                ',' => TokenKind.Comma, ';' => TokenKind.Semicolon,
                '?' => TokenKind.Question, ':' => TokenKind.Colon,
                _ => TokenKind.End
            };
            if (single != TokenKind.End)
            {
                tokens.Add(new(single, c.ToString(), 0, start));
                i++;
                continue;
            }

            // A character that matches no operator, such as '@' or '#', throws with its 1-based
            // position.
            var op = Operators.FirstOrDefault(candidate => string.CompareOrdinal(source, i, candidate, 0, candidate.Length) == 0);
            if (op is null)
                throw new EelException($"Unexpected '{c}' at character {i + 1}.");
            tokens.Add(new(TokenKind.Operator, op, 0, start));
            i += op.Length;
        }
        // The End token sits at source.Length, so "end of the code" errors report one past the
        // last character.
        tokens.Add(new(TokenKind.End, "", 0, source.Length));
        return tokens;
    }

    /// <summary>A literal is whatever leading run of it is a number, so 4.2.1 is just read as 4.2.</summary>
    private static double ReadNumber(string source, ref int i)
    {
        var start = i;
        // "0x1F" gives 31. A bare "0x" with no digits gives 0 and leaves i just after the x.
        if (source[i] == '0' && i + 1 < source.Length && (source[i + 1] == 'x' || source[i + 1] == 'X'))
        {
            i += 2;
            var hex = i;
            while (i < source.Length && Uri.IsHexDigit(source[i])) i++;
            return i <= hex ? 0 : long.Parse(source[hex..i], System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        while (i < source.Length && (char.IsDigit(source[i]) || source[i] == '.')) i++;

        // The exponent is taken only when a digit follows. In "2e" the 'e' is left behind and
        // lexed as a separate name.
        if (i < source.Length && (source[i] == 'e' || source[i] == 'E'))
        {
            var after = i + 1;
            if (after < source.Length && (source[after] == '+' || source[after] == '-')) after++;
            if (after < source.Length && char.IsDigit(source[after]))
            {
                i = after;
                while (i < source.Length && char.IsDigit(source[i])) i++;
            }
        }

        var text = source[start..i];
        // The characters trimmed here stay consumed; they are dropped, not lexed again. For
        // example, "1.2.3e5" is trimmed step by step until "1.2" parses, and the whole run is used
        // up.
        while (text.Length > 0 && !double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            text = text[..^1];
        return text.Length == 0 ? 0 : double.Parse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    #endregion

    #region Parsing

    /// <summary>
    /// The parse tree. The value of a SequenceNode is that of its last statement; ConditionNode
    /// serves both "?:" and if(); IndexNode serves a[b].
    /// </summary>
    private abstract record Node;
    private sealed record NumberNode(double Value) : Node;
    private sealed record VariableNode(string Name) : Node;
    private sealed record CallNode(string Name, List<Node> Arguments) : Node;
    private sealed record IndexNode(Node Base, Node Offset) : Node;
    private sealed record UnaryNode(string Operator, Node Operand) : Node;
    private sealed record BinaryNode(string Operator, Node Left, Node Right) : Node;
    private sealed record AssignNode(string Operator, Node Target, Node Value) : Node;
    private sealed record ConditionNode(Node Test, Node IfTrue, Node IfFalse) : Node;
    private sealed record SequenceNode(List<Node> Statements) : Node;

    private Token Peek => _tokens[_at];
    private Token Next() => _tokens[_at++];

    /// <summary>
    /// True only when the current token is an operator whose text is one of those given.
    /// </summary>
    private bool IsOperator(params string[] ops) => Peek.Kind == TokenKind.Operator && ops.Contains(Peek.Text);

    /// <summary>
    /// Consumes the token only if it has the expected kind; otherwise it reports both the expected
    /// and the found token.
    /// </summary>
    private void Expect(TokenKind kind)
    {
        if (Peek.Kind != kind)
            throw new EelException($"Expected {Describe(kind)} at character {Peek.Position + 1}, found {DescribeToken(Peek)}.");
        _at++;
    }

    private static string Describe(TokenKind kind) => kind switch
    {
        TokenKind.CloseParen => "')'",
        TokenKind.CloseBracket => "']'",
        TokenKind.Colon => "':'",
        TokenKind.End => "the end of the code",
        _ => kind.ToString()
    };

    private static string DescribeToken(Token token) => token.Kind switch
    {
        TokenKind.Number => token.Value.ToString(CultureInfo.InvariantCulture),
        TokenKind.End => "the end of the code",
        _ => $"'{token.Text}'"
    };

    /// <summary>A list of expressions separated by semicolons; blank entries and trailing ones are fine.</summary>
    private Node ParseSequence(params TokenKind[] closers)
    {
        // Statements don't strictly need semicolons between them: "a b" parses as two statements,
        // because the loop just starts another assignment.
        var statements = new List<Node>();
        while (true)
        {
            while (Peek.Kind == TokenKind.Semicolon) _at++;
            if (closers.Contains(Peek.Kind) || Peek.Kind == TokenKind.End) break;
            var before = _at;
            statements.Add(ParseAssignment());
            // Each statement has to consume at least one token, otherwise this loop would never
            // end.
            if (_at == before)
                throw new EelException($"Unexpected {DescribeToken(Peek)} at character {Peek.Position + 1}.");
        }
        // A single statement is returned unwrapped. No statements at all gives an empty
        // SequenceNode, which Generate turns into 0.
        return statements.Count == 1 ? statements[0] : new SequenceNode(statements);
    }

    /// <summary>
    /// Right-associative: "a = b = 3" becomes a = (b = 3). The target can be any conditional
    /// expression; targets that can't be assigned are dealt with during generation.
    /// </summary>
    private Node ParseAssignment()
    {
        var left = ParseConditional();
        if (!IsOperator("=", "+=", "-=", "*=", "/=", "%=", "^=", "|=", "&="))
            return left;
        var op = Next().Text;
        return new AssignNode(op, left, ParseAssignment());
    }

    private Node ParseConditional()
    {
        var test = ParseLogicalOr();
        if (Peek.Kind != TokenKind.Question)
            return test;
        _at++;
        // Both branches are parsed at assignment level, so "c ? x = 1 : y = 2" assigns inside
        // whichever branch is taken, and "a ? b : c ? d : e" nests to the right.
        var then = ParseAssignment();
        // "a ? b" with no ":" just means "if a then b else 0".
        Node otherwise = new NumberNode(0);
        if (Peek.Kind == TokenKind.Colon)
        {
            _at++;
            otherwise = ParseAssignment();
        }
        return new ConditionNode(test, then, otherwise);
    }

    private Node ParseLogicalOr()
    {
        var left = ParseLogicalAnd();
        // Left-associative, like every binary level below it.
        while (IsOperator("||"))
        {
            _at++;
            left = new BinaryNode("||", left, ParseLogicalAnd());
        }
        return left;
    }

    private Node ParseLogicalAnd()
    {
        var left = ParseComparison();
        while (IsOperator("&&"))
        {
            _at++;
            left = new BinaryNode("&&", left, ParseComparison());
        }
        return left;
    }

    private Node ParseComparison()
    {
        var left = ParseBitwise();
        // Comparisons chain from the left: "1 < 2 < 3" is (1 < 2) < 3, which is 1 < 3, which gives
        // 1.
        while (IsOperator("==", "===", "!=", "!==", "<", ">", "<=", ">="))
            left = new BinaryNode(Next().Text, left, ParseBitwise());
        return left;
    }

    private Node ParseBitwise()
    {
        var left = ParseAdditive();
        // Binds tighter than comparison but looser than + and -, so "a | b + c" is a | (b + c).
        // Here ~ is binary and becomes BitXor.
        while (IsOperator("|", "&", "~"))
            left = new BinaryNode(Next().Text, left, ParseAdditive());
        return left;
    }

    private Node ParseAdditive()
    {
        var left = ParseMultiplicative();
        while (IsOperator("+", "-"))
            left = new BinaryNode(Next().Text, left, ParseMultiplicative());
        return left;
    }

    private Node ParseMultiplicative()
    {
        var left = ParsePower();
        while (IsOperator("*", "/", "%"))
            left = new BinaryNode(Next().Text, left, ParsePower());
        return left;
    }

    private Node ParsePower()
    {
        var left = ParseUnary();
        // Left-associative: "2^3^2" is (2^3)^2. The operands come from ParseUnary, so "-2^2"
        // parses as (-2)^2.
        while (IsOperator("^"))
        {
            _at++;
            left = new BinaryNode("^", left, ParseUnary());
        }
        return left;
    }

    private Node ParseUnary()
    {
        // There is no decrement operator, because "--" lexes as two "-". "--x" is therefore
        // negation applied twice.
        if (IsOperator("-", "+", "!"))
            return new UnaryNode(Next().Text, ParseUnary());
        return ParsePostfix();
    }

    private Node ParsePostfix()
    {
        var node = ParsePrimary();
        // Indexes can repeat. "a[1][2]" becomes IndexNode(IndexNode(a, 1), 2), which reads megabuf
        // at megabuf[a + 1] + 2.
        while (Peek.Kind == TokenKind.OpenBracket)
        {
            _at++;
            // a[] is a[0].
            Node offset = Peek.Kind == TokenKind.CloseBracket ? new NumberNode(0) : ParseSequence(TokenKind.CloseBracket);
            Expect(TokenKind.CloseBracket);
            node = new IndexNode(node, offset);
        }
        return node;
    }

    private Node ParsePrimary()
    {
        var token = Peek;
        switch (token.Kind)
        {
            case TokenKind.Number:
                _at++;
                return new NumberNode(token.Value);

            // A parenthesised group is a full sequence, so "(a; b)" has the value of b.
            case TokenKind.OpenParen:
            {
                _at++;
                var node = ParseSequence(TokenKind.CloseParen);
                Expect(TokenKind.CloseParen);
                return node;
            }

            case TokenKind.Name:
            {
                _at++;
                // Only a name followed immediately by '(' is a call; any other name is a variable.
                if (Peek.Kind != TokenKind.OpenParen)
                    return new VariableNode(token.Text);
                _at++;
                var arguments = new List<Node>();
                while (Peek.Kind != TokenKind.CloseParen)
                {
                    // Each argument may be a sequence. An empty argument, as in "f(, b)", is an
                    // empty sequence and so counts as 0. A trailing comma before ')' is accepted.
                    arguments.Add(ParseSequence(TokenKind.Comma, TokenKind.CloseParen));
                    if (Peek.Kind != TokenKind.Comma) break;
                    _at++;
                }
                Expect(TokenKind.CloseParen);
                return new CallNode(token.Text, arguments);
            }

            default:
                throw new EelException($"Unexpected {DescribeToken(token)} at character {token.Position + 1}.");
        }
    }

    #endregion

    #region Code generation

    /// <summary>
    /// Translates one node into an expression of type double. Statements in a sequence run in
    /// order, and the block's value is the last one.
    /// </summary>
    private Expression Generate(Node node) => node switch
    {
        NumberNode number => Expression.Constant(number.Value),
        VariableNode variable => Variable(variable.Name),
        SequenceNode sequence => sequence.Statements.Count == 0 ? (Expression)Expression.Constant(0.0) : Expression.Block(typeof(double), sequence.Statements.Select(Generate)),

        UnaryNode unary => unary.Operator switch
        {
            "-" => Expression.Negate(Generate(unary.Operand)),
            "!" => Expression.Condition(Truth(Generate(unary.Operand)), Expression.Constant(0.0), Expression.Constant(1.0)),
            _ => Generate(unary.Operand)
        },

        BinaryNode binary => Binary(binary.Operator, binary.Left, binary.Right),

        ConditionNode condition => Expression.Condition(Truth(Generate(condition.Test)), Generate(condition.IfTrue), Generate(condition.IfFalse)),

        AssignNode assign => Assign(assign.Operator, assign.Target, assign.Value),

        IndexNode index => Expression.Call(Expression.Constant(_context.Megabuf), MemoryGet, Expression.Add(Generate(index.Base), Generate(index.Offset))),

        CallNode call => Call(call),

        _ => throw new EelException("Unknown expression.")
    };

    /// <summary>reg00..reg99 read the shared registers directly; every other variable goes through the table.</summary>
    private Expression Variable(string name)
    {
        // reg00..reg99 aren't separate variables, they're the same memory the globals object holds.
        if (name.Length == 5 && name.StartsWith("reg", StringComparison.Ordinal) && char.IsDigit(name[3]) && char.IsDigit(name[4]))
            return Expression.ArrayAccess(Expression.Constant(_context.Globals.Registers), Expression.Constant((name[3] - '0') * 10 + (name[4] - '0')));

        // "reg07" took the branch above as Registers[7]. Names like "reg7" or "reg100" fail the
        // length test and come here as ordinary variables with a slot fixed at compile time.
        return Expression.ArrayAccess(_values, Expression.Constant(_context.Index(name)));
    }

    /// <summary>
    /// A value counts as true only when |v| &gt; 1e-5, so exactly 1e-5 is false. NaN is also false,
    /// because any comparison with NaN fails.
    /// </summary>
    private static Expression Truth(Expression value)
        => Expression.GreaterThan(Expression.Call(typeof(Math).GetMethod("Abs", [typeof(double)])!, value), Expression.Constant(CloseEnough));

    /// <summary>
    /// Converts a bool expression back into 1.0 or 0.0.
    /// </summary>
    private static Expression FromBool(Expression test) => Expression.Condition(test, Expression.Constant(1.0), Expression.Constant(0.0));

    private Expression Binary(string op, Node leftNode, Node rightNode)
    {
        // && and || don't always evaluate both sides, so they can't be turned into the function calls below.
        if (op is "&&" or "||")
        {
            // AndAlso and OrElse skip the right side once the left side decides. For example, "0
            // && (x = 1)" leaves x unchanged and gives 0.
            var left = Truth(Generate(leftNode));
            var right = Truth(Generate(rightNode));
            return FromBool(op == "&&" ? Expression.AndAlso(left, right) : Expression.OrElse(left, right));
        }

        // Both sides are evaluated, left first.
        var a = Generate(leftNode);
        var b = Generate(rightNode);
        return Operate(op, a, b);
    }

    /// <summary>
    /// +, - and * are plain double arithmetic; the other operators call EelFunctions helpers. ===
    /// is the same as ==, and != and !== are 1 minus the Equal result. &lt;, &gt;, &lt;= and &gt;=
    /// compare exactly, without the CloseEnough margin used for truth.
    /// </summary>
    private static Expression Operate(string op, Expression left, Expression right) => op switch
    {
        "+" => Expression.Add(left, right),
        "-" => Expression.Subtract(left, right),
        "*" => Expression.Multiply(left, right),
        "/" => Helper("Divide", left, right),
        "%" => Helper("Modulo", left, right),
        "^" => Helper("Power", left, right),
        "|" => Helper("BitOr", left, right),
        "&" => Helper("BitAnd", left, right),
        "~" => Helper("BitXor", left, right),
        "==" or "===" => Helper("Equal", left, right),
        "!=" or "!==" => Expression.Subtract(Expression.Constant(1.0), Helper("Equal", left, right)),
        "<" => FromBool(Expression.LessThan(left, right)),
        ">" => FromBool(Expression.GreaterThan(left, right)),
        "<=" => FromBool(Expression.LessThanOrEqual(left, right)),
        ">=" => FromBool(Expression.GreaterThanOrEqual(left, right)),
        _ => throw new EelException($"Unknown operator '{op}'.")
    };

    private Expression Assign(string op, Node targetNode, Node valueNode)
    {
        var value = Generate(valueNode);
        // Two-character operators are compound, so "+=" uses "+": "x += 2" becomes x = x + 2.
        // Plain "=" gives null.
        var compound = op.Length == 2 ? op[..1] : null;

        if (targetNode is VariableNode variable)
        {
            // The element access works both as the value read by the compound operator and as the
            // place written to, so register writes land straight in the Registers array.
            var target = Variable(variable.Name);
            return Expression.Assign(target, compound is null ? value : Operate(compound, target, value));
        }

        // a[b] = c and megabuf(b) = c both write the same memory.
        if (targetNode is CallNode { Name: "megabuf" or "gmegabuf", Arguments: { Count: 1 } } addressed)
            return AssignMemory(addressed.Name == "megabuf" ? _context.Megabuf : _context.Globals.Megabuf, Generate(addressed.Arguments[0]), compound, value);

        // a[b] = c writes the context's megabuf at base plus offset.
        if (targetNode is IndexNode index)
            return AssignMemory(_context.Megabuf, Expression.Add(Generate(index.Base), Generate(index.Offset)), compound, value);

        // Targets such as "3 = x" or "(a + b) = 1" are ignored, but the right-hand side is still
        // evaluated and becomes the result.
        _warnings.Add("Assigned to something that isn't a variable; the assignment is ignored.");
        return value;
    }

    /// <summary>
    /// The address is evaluated once into slot, so side effects inside the index happen once and a
    /// compound read and its write use the same address. The block's value is whatever Set returns.
    /// </summary>
    private static Expression AssignMemory(EelMemory memory, Expression at, string? compound, Expression value)
    {
        var slot = Expression.Variable(typeof(double), "slot");
        var target = Expression.Constant(memory);
        var written = compound is null ? value : Operate(compound, Expression.Call(target, MemoryGet, slot), value);
        return Expression.Block(typeof(double), [slot],
            Expression.Assign(slot, at),
            Expression.Call(target, MemorySet, slot, written));
    }

    /// <summary>
    /// Lookup order: special forms matched by name and argument count, then the context's custom
    /// functions, then the built-in table, else 0. With the wrong count, as in if(a, b), a special
    /// form falls through and ends up as an unknown function.
    /// </summary>
    private Expression Call(CallNode call)
    {
        var args = call.Arguments;

        switch (call.Name)
        {
            case "if" when args.Count == 3:
                // Only the chosen branch is evaluated.
                return Expression.Condition(Truth(Generate(args[0])), Generate(args[1]), Generate(args[2]));

            case "megabuf" when args.Count == 1:
                return Expression.Call(Expression.Constant(_context.Megabuf), MemoryGet, Generate(args[0]));
            case "gmegabuf" when args.Count == 1:
                return Expression.Call(Expression.Constant(_context.Globals.Megabuf), MemoryGet, Generate(args[0]));

            case "assign" when args.Count == 2:
                return Assign("=", args[0], args[1]);

            // Any number of arguments, evaluated in order; the value is the last one.
            case "exec2" or "exec3" when args.Count >= 1:
                return Expression.Block(typeof(double), args.Select(Generate));

            case "loop" when args.Count == 2:
                return Loop(Generate(args[0]), Generate(args[1]));

            case "while" when args.Count == 1:
                return While(Generate(args[0]));

            // These accept any number of arguments.
            case "freembuf" or "memset" or "memcpy":
                // These only evaluate their arguments here and produce 0.
                return Expression.Block(typeof(double), args.Select(Generate).Append(Expression.Constant(0.0)));
        }

        // A custom function with a built-in's name, such as "sin", is used in place of the
        // built-in.
        if (_context.Functions.TryGetValue(call.Name, out var custom))
        {
            var expected = custom.Method.GetParameters().Length;
            if (args.Count != expected)
                _warnings.Add($"'{call.Name}' takes {expected} value(s) but was given {args.Count}.");
            // Missing arguments become 0. Extra arguments are never generated, so assignments
            // inside them don't run.
            var supplied = Enumerable.Range(0, expected).Select(i => i < args.Count ? Generate(args[i]) : (Expression)Expression.Constant(0.0)).ToArray();
            return Expression.Invoke(Expression.Constant(custom), supplied);
        }

        // The arguments are still evaluated for their side effects before the 0.
        if (!Functions.TryGetValue(call.Name, out var method))
        {
            _warnings.Add($"Unknown function '{call.Name}' is treated as 0.");
            return Expression.Block(typeof(double), args.Select(Generate).Append(Expression.Constant(0.0)));
        }

        var parameterCount = method.GetParameters().Length;
        if (args.Count != parameterCount)
            _warnings.Add($"'{call.Name}' takes {parameterCount} value(s) but was given {args.Count}.");
        // Padding works as for custom functions: "min(3)" becomes Math.Min(3, 0), which is 0, and
        // a warning is added.
        var padded = Enumerable.Range(0, parameterCount).Select(i => i < args.Count ? Generate(args[i]) : (Expression)Expression.Constant(0.0)).ToArray();
        return Expression.Call(method, padded);
    }

    /// <summary>
    /// A loop that can never be allowed to run away, so the count is clamped and nothing inside
    /// can break out early. Its value is always 0.
    /// </summary>
    private static Expression Loop(Expression count, Expression body)
    {
        // The count is evaluated once, before the body, and turned into an int by LoopCount using
        // the cap. The body's value is discarded on each pass. For example, loop(3, x += 1) adds 3
        // to x.
        var remaining = Expression.Variable(typeof(int), "remaining");
        var done = Expression.Label("done");
        return Expression.Block(typeof(double), [remaining],
            Expression.Assign(remaining, Expression.Call(typeof(EelFunctions).GetMethod("LoopCount")!, count, Expression.Constant(MaxLoopCount))),
            Expression.Loop(
                Expression.IfThenElse(Expression.GreaterThan(remaining, Expression.Constant(0)),
                    Expression.Block(body, Expression.PostDecrementAssign(remaining)),
                    Expression.Break(done)),
                done),
            Expression.Constant(0.0));
    }

    /// <summary>
    /// The body itself is the condition, and it runs at least once. With x = 3, while(x -= 1) runs
    /// three times: x becomes 2, then 1, then 0, and 0 stops it.
    /// </summary>
    private static Expression While(Expression body)
    {
        var count = Expression.Variable(typeof(int), "count");
        var done = Expression.Label("done");
        return Expression.Block(typeof(double), [count],
            Expression.Assign(count, Expression.Constant(0)),
            Expression.Loop(
                Expression.IfThenElse(
                    Expression.AndAlso(Expression.LessThan(Expression.PostIncrementAssign(count), Expression.Constant(MaxLoopCount)), Truth(body)),
                    Expression.Empty(),
                    Expression.Break(done)),
                done),
            Expression.Constant(0.0));
    }

    /// <summary>
    /// Calls the public EelFunctions method with this name, passing the argument expressions in
    /// order.
    /// </summary>
    private static Expression Helper(string name, params Expression[] args) => Expression.Call(typeof(EelFunctions).GetMethod(name)!, args);

    /// <summary>
    /// Resolved once and shared by every compilation.
    /// </summary>
    private static readonly MethodInfo MemoryGet = typeof(EelMemory).GetMethod(nameof(EelMemory.Get))!;
    private static readonly MethodInfo MemorySet = typeof(EelMemory).GetMethod(nameof(EelMemory.Set))!;

    /// <summary>Built-in functions by their EEL name.</summary>
    private static readonly Dictionary<string, MethodInfo> Functions = BuildFunctions();

    /// <summary>
    /// MathOf picks the Math overload with the given number of double parameters, for example
    /// Abs(double) rather than an integer overload. "int" maps to Floor, so int(-1.5) is -2. The
    /// lexer lowercases names, so these ordinal keys match any spelling case.
    /// </summary>
    private static Dictionary<string, MethodInfo> BuildFunctions()
    {
        static MethodInfo MathOf(string name, int parameters)
            => typeof(Math).GetMethod(name, Enumerable.Repeat(typeof(double), parameters).ToArray())!;
        var helpers = typeof(EelFunctions);
        MethodInfo Of(string name) => helpers.GetMethod(name)!;

        return new Dictionary<string, MethodInfo>(StringComparer.Ordinal)
        {
            ["sin"] = MathOf("Sin", 1), ["cos"] = MathOf("Cos", 1), ["tan"] = MathOf("Tan", 1),
            ["asin"] = MathOf("Asin", 1), ["acos"] = MathOf("Acos", 1), ["atan"] = MathOf("Atan", 1),
            ["atan2"] = MathOf("Atan2", 2), ["exp"] = MathOf("Exp", 1),
            ["floor"] = MathOf("Floor", 1), ["ceil"] = MathOf("Ceiling", 1), ["abs"] = MathOf("Abs", 1),
            ["min"] = MathOf("Min", 2), ["max"] = MathOf("Max", 2),
            ["sqr"] = Of(nameof(EelFunctions.Square)), ["sqrt"] = Of(nameof(EelFunctions.SquareRoot)),
            ["invsqrt"] = Of(nameof(EelFunctions.InverseSquareRoot)), ["pow"] = Of(nameof(EelFunctions.Power)),
            ["log"] = Of(nameof(EelFunctions.Log)), ["log10"] = Of(nameof(EelFunctions.Log10)),
            ["sign"] = Of(nameof(EelFunctions.Sign)), ["rand"] = Of(nameof(EelFunctions.Random)),
            ["int"] = MathOf("Floor", 1), ["sigmoid"] = Of(nameof(EelFunctions.Sigmoid)),
            ["above"] = Of(nameof(EelFunctions.Above)), ["below"] = Of(nameof(EelFunctions.Below)),
            ["equal"] = Of(nameof(EelFunctions.Equal)),
            ["band"] = Of(nameof(EelFunctions.LogicalAnd)), ["bor"] = Of(nameof(EelFunctions.LogicalOr)),
            ["bnot"] = Of(nameof(EelFunctions.LogicalNot)),
            ["fmod"] = Of(nameof(EelFunctions.FloatModulo))
        };
    }

    #endregion
}
