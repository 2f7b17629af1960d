"""T-SQL to PostgreSQL for the SQL Server stand-in (see server.py).

A batch is cut into statements by a small lexer (T-SQL needs no ';' between statements). Each
statement gets its @parameters and @variables written in as literals, loses its `dbo.` prefixes and
its OUTPUT clause (which becomes RETURNING), and is then translated by sqlglot (read="tsql",
write="postgres"). Where sqlglot 10.6's translation of a construct is wrong, `_mend` rewrites that
construct in the parsed tree before PostgreSQL text is written; each case says what it mends.

Names: the schema uses unquoted names, so PostgreSQL holds them in lower case; every identifier is
written lower case and quoted (so [bracketed] and reserved names work). The names of the result
columns are taken from the T-SQL text (alias or column as the query wrote it); `*` columns get the
name as the schema files spell it (`case_map`).

`bit` is PostgreSQL `smallint` (compares with 0 and 1, takes 0/1 on insert); the server sends every
smallint column back as TDS BIT. T-SQL's own tinyint/smallint become `integer` for that reason.
"""
import datetime
import decimal
import re
import uuid

import sqlglot
from sqlglot import exp


class TsqlError(Exception):
    def __init__(self, message, number=50000):
        super().__init__(message)
        self.number = number


# ---------------------------------------------------------------- lexer and statement splitting

_TOKEN = re.compile(r"""
    (?P<ws>\s+|--[^\n]*|/\*.*?\*/)
  | (?P<str>[Nn]?'(?:[^']|'')*')
  | (?P<ident>\[(?:[^\]]|\]\])*\]|"(?:[^"]|"")*")
  | (?P<var>@@?[\w#$@]+)
  | (?P<num>0[xX][0-9a-fA-F]*|(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)
  | (?P<word>[^\W\d][\w#$@]*|[#][\w#$@]+)
  | (?P<op>.)
""", re.S | re.X)

_STARTERS = {"SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "WITH", "EXEC", "EXECUTE",
             "MERGE", "BEGIN", "COMMIT", "ROLLBACK", "IF", "WHILE", "RETURN", "PRINT", "TRUNCATE",
             "CREATE", "ALTER", "DROP", "RAISERROR", "THROW", "SAVE", "ELSE", "END"}


class Tok:
    __slots__ = ("kind", "text")

    def __init__(self, kind, text):
        self.kind, self.text = kind, text

    @property
    def up(self):
        return self.text.upper() if self.kind == "word" else None

    def __repr__(self):
        return self.text


def lex(text):
    toks = []
    for m in _TOKEN.finditer(text):
        kind = m.lastgroup
        toks.append(Tok(kind, " " if kind == "ws" else m.group()))
    return toks


def _sig(toks):
    return [t for t in toks if t.kind != "ws"]


def split(text):
    """Cut a batch into statements (lists of tokens)."""
    stmts, cur, depth, cases = [], [], 0, 0

    def first():
        s = _sig(cur)
        return s[0].up if s else None

    def seen(word):
        return any(t.up == word for t in cur) if word else False

    toks = lex(text)
    for i, t in enumerate(toks):
        if t.text == "(":
            depth += 1
        elif t.text == ")":
            depth -= 1
        if depth == 0 and t.text == ";":
            stmts.append(cur)
            cur = []
            continue
        if t.up == "CASE":
            cases += 1
        if t.up in ("ELSE", "END") and cases:       # CASE ... ELSE ... END
            cases -= t.up == "END"
            cur.append(t)
            continue
        if depth == 0 and t.up in _STARTERS and _sig(cur):
            prev = _sig(cur)[-1]
            nxt = next((u for u in toks[i + 1:] if u.kind != "ws"), None)
            head = first()
            cont = (
                prev.up in ("UNION", "ALL", "EXCEPT", "INTERSECT", "THEN", "AS", "TRAN", "TRANSACTION")
                or (t.up == "SELECT" and head == "INSERT" and not seen("VALUES") and not seen("SELECT"))
                or (t.up in ("SELECT", "INSERT", "UPDATE", "DELETE") and head == "WITH" and prev.text == ")"
                    and not any(u.up in ("SELECT", "INSERT", "UPDATE", "DELETE") for u in _top(cur)))
                or (t.up == "SET" and head == "UPDATE" and not any(u.up == "SET" for u in _top(cur)))
                or (t.up == "WITH" and (nxt is None or nxt.text == "(" or (nxt.up or "") in ("TIES", "ROLLUP", "CUBE")))
                or (t.up in ("INSERT", "UPDATE", "DELETE") and head == "MERGE")
                or (t.up in ("TRAN", "TRANSACTION") and head in ("BEGIN", "COMMIT", "ROLLBACK"))
                or (head in ("BEGIN", "COMMIT", "ROLLBACK") and len(_sig(cur)) == 1 and t.up not in _STARTERS)
            )
            if not cont:
                stmts.append(cur)
                cur = []
        cur.append(t)
    stmts.append(cur)
    return [s for s in stmts if _sig(s)]


def control(toks):
    """'if', 'else', 'block' (BEGIN of BEGIN ... END), 'end' or None for a statement's tokens."""
    sig = _sig(toks)
    head = sig[0].up
    if head == "BEGIN" and (len(sig) == 1 or (sig[1].up or "") not in ("TRAN", "TRANSACTION")):
        return "block"
    return {"IF": "if", "ELSE": "else", "END": "end"}.get(head)


def _top(toks):
    """The tokens of a statement that stand outside parentheses."""
    depth, out = 0, []
    for t in toks:
        if t.text == "(":
            depth += 1
        elif t.text == ")":
            depth -= 1
        elif depth == 0:
            out.append(t)
    return out


def text_of(toks):
    return "".join(t.text for t in toks).strip()


def _close(toks, i):
    """The index of the parenthesis that closes the one at i (or opens the one at i, going back)."""
    step, depth = (1, 0) if toks[i].text == "(" else (-1, 0)
    while True:
        depth += {"(": step, ")": -step}.get(toks[i].text, 0)
        if depth == 0:
            return i
        i += step


_DATEPARTS = {"year": "year", "yy": "year", "yyyy": "year", "quarter": "quarter", "qq": "quarter", "q": "quarter",
              "month": "month", "mm": "month", "m": "month", "dayofyear": "doy", "dy": "doy", "y": "doy",
              "day": "day", "dd": "day", "d": "day", "week": "week", "wk": "week", "ww": "week",
              "hour": "hour", "hh": "hour", "minute": "minute", "mi": "minute", "n": "minute",
              "second": "second", "ss": "second", "s": "second", "weekday": "dow", "dw": "dow"}


def _datepart(toks):
    """DATEPART(unit, x) -> CAST(DATE_PART('unit', x) AS INT); the weekday counts from Sunday = 1
    (DATEFIRST 7). sqlglot would make a text of it."""
    i = 0
    while i < len(toks):
        sig = [j for j in range(i + 1, len(toks)) if toks[j].kind != "ws"][:3]
        if toks[i].up == "DATEPART" and len(sig) == 3 and toks[sig[0]].text == "(" and toks[sig[2]].text == ",":
            unit = _DATEPARTS.get(toks[sig[1]].text.strip("[]").lower())
            if unit is None:
                raise TsqlError("'%s' is not a recognized datepart option." % toks[sig[1]].text, 155)
            end = _close(toks, sig[0])
            new = lex("(CAST(DATE_PART('%s', " % unit) + toks[sig[2] + 1:end] + lex(") AS INT)%s)" % (" + 1" if unit == "dow" else ""))
            toks = toks[:i] + new + toks[end + 1:]
            i += len(new)
        else:
            i += 1
    return toks


def _pivot(toks):
    """(subquery) a PIVOT (agg(v) FOR c IN ([x], ...)) b  ->  (SELECT <the subquery's other columns>,
    agg(CASE WHEN c = 'x' THEN v END) AS [x], ... FROM (subquery) a GROUP BY <other columns>) b"""
    while True:
        sig = [i for i, t in enumerate(toks) if t.kind != "ws"]
        k = next((j for j in range(2, len(sig) - 1) if toks[sig[j]].up == "PIVOT" and toks[sig[j - 2]].text == ")"), None)
        if k is None:
            return toks
        sub_end, p_open = sig[k - 2], sig[k + 1]
        sub_start, p_end = _close(toks, sub_end), _close(toks, p_open)
        body = _sig(toks[p_open + 1:p_end])
        v_end = body.index(next(t for t in body if t.text == ")"))
        agg, v = body[0].text, text_of(body[2:v_end]).split(".")[-1]
        f, i = [body.index(next(t for t in body if t.up == w)) for w in ("FOR", "IN")]
        c = text_of(body[f + 1:i]).split(".")[-1]
        cols = [t.text for t in body[i + 2:-1] if t.text != ","]
        try:
            names = sqlglot.parse_one(text_of(toks[sub_start + 1:sub_end]), read="tsql").named_selects
        except Exception as e:
            raise TsqlError("Incorrect syntax: %s" % str(e).splitlines()[0], 102)
        others = ", ".join("[%s]" % n for n in names if n.lower() not in (c.strip("[]").lower(), v.strip("[]").lower()))
        cases = ", ".join("%s(CASE WHEN %s = %s THEN %s END) AS %s" % (agg, c, literal(x.strip("[]").replace("]]", "]")), v, x)
                          for x in cols)
        new = "(SELECT %s FROM %s %s%s)" % (", ".join(x for x in (others, cases) if x), text_of(toks[sub_start:sub_end + 1]),
                                           toks[sig[k - 1]].text, " GROUP BY " + others if others else "")
        toks = toks[:sub_start] + lex(new) + toks[p_end + 1:]


# ---------------------------------------------------------------- values written as T-SQL literals

def literal(v):
    """A Python value as T-SQL literal text (sqlglot then writes it as PostgreSQL)."""
    if v is None:
        return "NULL"
    if isinstance(v, bool):
        return "CAST(%d AS BIT)" % v
    if isinstance(v, int):
        return str(v)
    if isinstance(v, decimal.Decimal):
        return format(v, "f")
    if isinstance(v, float):
        return "CAST(%r AS FLOAT)" % v
    if isinstance(v, str):
        return "'" + v.replace("'", "''") + "'"
    if isinstance(v, datetime.datetime):
        if v.tzinfo is not None:
            return "CAST('%s' AS DATETIMEOFFSET)" % v.isoformat(" ")
        return "CAST('%s' AS DATETIME2)" % v.isoformat(" ")
    if isinstance(v, datetime.date):
        return "CAST('%s' AS DATE)" % v.isoformat()
    if isinstance(v, datetime.time):
        return "CAST('%s' AS TIME)" % v.isoformat()
    if isinstance(v, uuid.UUID):
        return "CAST('%s' AS UNIQUEIDENTIFIER)" % v
    if isinstance(v, (bytes, bytearray, memoryview)):
        return "CAST('\\x%s' AS VARBINARY(MAX))" % bytes(v).hex()
    raise TsqlError("Parameter type %s is not supported" % type(v).__name__)


# ---------------------------------------------------------------- one statement

class Statement:
    """A translated statement: kind is 'sql', 'declare', 'begin', 'commit', 'rollback' or 'noop'.
    For 'sql': pg (PostgreSQL text), names (result column names, None = PostgreSQL's), verb
    (SELECT/INSERT/UPDATE/DELETE or None) and assign (variables set from the last row)."""

    def __init__(self, kind, pg=None, names=None, verb=None, assign=None, decls=None):
        self.kind, self.pg, self.names, self.verb, self.assign, self.decls = kind, pg, names, verb, assign, decls


def translate(toks, values, types, case_map):
    """Translate one statement. values: lower-case '@name' -> Python value (parameters and declared
    variables), types: '@name' -> declared T-SQL type text (DECLAREd variables)."""
    sig = _sig(toks)
    head = sig[0].up
    if head == "IF":                # the condition, as the value of @@if
        toks = lex("SELECT [@@if] = CASE WHEN %s THEN 1 ELSE 0 END" % text_of(toks[toks.index(sig[0]) + 1:]))
    elif control(toks):
        return Statement("noop")
    elif head in ("BEGIN", "COMMIT", "ROLLBACK") and (len(sig) == 1 or (sig[1].up or "") in ("TRAN", "TRANSACTION", "WORK")):
        return Statement(head.lower())
    elif head == "SET" and len(sig) > 1 and sig[1].kind == "word":
        return Statement("noop")    # SET NOCOUNT ON, SET ANSI_NULLS ON, ...: session options
    elif head == "DECLARE":
        return Statement("declare", decls=_declarations(toks[toks.index(sig[0]) + 1:]))
    elif head == "SET":             # SET @v = expr  ->  SELECT [@v] = CAST(expr AS type)
        var = sig[1].text.lower()
        if var not in values:
            raise TsqlError('Must declare the scalar variable "%s".' % sig[1].text, 137)
        expr = text_of(toks[toks.index(sig[2]) + 1:])
        if types.get(var):
            expr = "CAST((%s) AS %s)" % (expr, types[var])
        toks = lex("SELECT [%s] = %s" % (var, expr))
    elif head in ("EXEC", "EXECUTE"):  # EXEC [schema.]proc a, b: its function, as an RPC call runs it
        rest = toks[toks.index(sig[0]) + 1:]
        while rest and rest[0].kind == "ws":
            rest = rest[1:]
        n = next((i for i, t in enumerate(rest) if t.kind not in ("word", "ident") and t.text != "."), len(rest))
        name = ".".join('"%s"' % p.strip('[]"').lower() for p in text_of(rest[:n]).split(".") if p.lower() != "dbo")
        args = sqlglot.parse_one("SELECT " + _substitute(rest[n:], values), read="tsql").expressions if _sig(rest[n:]) else []
        return Statement("sql", "SELECT * FROM %s(%s)" % (name, ", ".join(_mend(a).sql(dialect="postgres") for a in args)),
                         None, "SELECT")
    elif head == "SELECT":          # SELECT @v = expr, ...: mark the targets as [@v]
        toks = _mark_assignments(toks)

    toks, returning = _output_clause(_datepart(_pivot(toks)))
    sql = _substitute(toks, values)
    try:
        tree = sqlglot.parse_one(sql, read="tsql")
    except Exception as e:          # sqlglot raises ParseError, and IndexError on some faults
        raise TsqlError("Incorrect syntax: %s" % str(e).splitlines()[0], 102)
    verb = {exp.Select: "SELECT", exp.Union: "SELECT", exp.Insert: "INSERT", exp.Update: "UPDATE",
            exp.Delete: "DELETE"}.get(type(tree))
    names = _names(tree)
    pg = _mend(tree).sql(dialect="postgres")
    if returning:
        sel = sqlglot.parse_one("SELECT " + _substitute(returning, values), read="tsql")
        names = _names(sel)
        pg += " RETURNING " + _mend(sel).sql(dialect="postgres")[len("SELECT "):]
    assign = None
    if names and all(n and n.startswith("@") for n in names):
        assign, names = [n.lower() for n in names], None
    return Statement("sql", pg, names, verb, assign)


def _declarations(toks):
    """DECLARE @a INT = 1, @b NVARCHAR(10) -> [(name, type, initial value text or None)]."""
    decls, i, sig = [], 0, [t for t in toks if t.kind != "ws"]
    while i < len(sig):
        name = sig[i].text.lower()
        if sig[i].kind != "var":
            raise TsqlError("Incorrect syntax near '%s'." % sig[i].text, 102)
        i += 1
        depth, typ, init = 0, [], None
        while i < len(sig) and not (depth == 0 and sig[i].text in (",", "=")):
            depth += (sig[i].text == "(") - (sig[i].text == ")")
            typ.append(sig[i].text)
            i += 1
        if (typ[0] if typ else "").upper() == "TABLE":
            raise TsqlError("Table variables are not supported by the stand-in", 50000)
        if i < len(sig) and sig[i].text == "=":
            i += 1
            start, depth = sig[i], 0
            while i < len(sig) and not (depth == 0 and sig[i].text == ","):
                depth += (sig[i].text == "(") - (sig[i].text == ")")
                i += 1
            stop = toks.index(sig[i]) if i < len(sig) else len(toks)
            init = toks[toks.index(start):stop]
        decls.append((name, " ".join(typ), text_of(init) if init else None))
        i += 1
    return decls


def _mark_assignments(toks):
    out, depth, sig_prev = [], 0, None
    for i, t in enumerate(toks):
        if t.text == "(":
            depth += 1
        elif t.text == ")":
            depth -= 1
        if (t.kind == "var" and depth == 0 and sig_prev is not None
                and (sig_prev.up in ("SELECT", "DISTINCT", "PERCENT", "TIES") or sig_prev.text in (",", ")")
                     or sig_prev.kind == "num")
                and next((u for u in toks[i + 1:] if u.kind != "ws"), Tok("op", "")).text == "="):
            t = Tok("ident", "[%s]" % t.text.lower())
        out.append(t)
        if t.kind != "ws":
            sig_prev = t
    return out


def _output_clause(toks):
    """Mends `INSERT ... OUTPUT INSERTED.x ... VALUES`, `UPDATE/DELETE ... OUTPUT ...` (sqlglot
    can't parse OUTPUT): the clause is cut out and comes back as the columns for RETURNING."""
    top = _top(toks)
    if not any(t.up == "OUTPUT" for t in top):
        return toks, None
    start = next(i for i, t in enumerate(toks) if t in top and t.up == "OUTPUT")
    end, depth = start + 1, 0
    while end < len(toks):
        t = toks[end]
        depth += (t.text == "(") - (t.text == ")")
        if depth == 0 and t.up in ("VALUES", "SELECT", "DEFAULT", "FROM", "WHERE", "INTO"):
            break
        end += 1
    if end < len(toks) and toks[end].up == "INTO":
        raise TsqlError("OUTPUT ... INTO is not supported by the stand-in", 50000)
    cols = [t for t in toks[start + 1:end]]
    out = []
    for i, t in enumerate(cols):     # INSERTED.x / DELETED.x -> x
        if t.up in ("INSERTED", "DELETED") and i + 1 < len(cols) and cols[i + 1].text == ".":
            continue
        if t.text == "." and i > 0 and cols[i - 1].up in ("INSERTED", "DELETED"):
            continue
        out.append(t)
    return toks[:start] + toks[end:], out


def _substitute(toks, values):
    """Parameters and variables become literals; `dbo.` prefixes go (sqlglot can't parse
    `dbo.fn(...) alias`, and PostgreSQL has no schema dbo)."""
    out = []
    sig = [i for i, t in enumerate(toks) if t.kind != "ws"]
    nxt = {a: b for a, b in zip(sig, sig[1:])}
    skip = set()
    for i, t in enumerate(toks):
        if i in skip:
            continue
        if t.kind in ("word", "ident") and t.text.strip('[]"').lower() == "dbo" and i in nxt and toks[nxt[i]].text == ".":
            skip.add(nxt[i])
            continue
        if t.kind == "num" and t.text[:2].lower() == "0x":   # sqlglot drops leading zeros of 0x0A
            t = Tok("str", literal(bytes.fromhex(t.text[2:] if len(t.text) % 2 == 0 else "0" + t.text[2:])))
        if t.kind == "var":
            name = t.text.lower()
            if name in ("@@identity",):
                t = Tok("word", "SCOPE_IDENTITY()")
            elif name == "@@datefirst":                  # SET DATEFIRST of us_english: the week starts on Sunday
                t = Tok("num", "7")
            elif name == "@@trancount":
                t = Tok("num", str(values.get("@@trancount", 0)))
            elif name == "@@rowcount":
                t = Tok("num", str(values.get("@@rowcount", 0)))
            elif name in values:
                t = Tok("str", literal(values[name]))
            else:
                raise TsqlError('Must declare the scalar variable "%s".' % t.text, 137)
        out.append(t)
    return "".join(t.text for t in out)


# ---------------------------------------------------------------- result column names

def _names(tree):
    """The names SQL Server would give the result columns: alias, else column name, else ''
    (None stands for one `*`, filled from PostgreSQL's names)."""
    while isinstance(tree, exp.Union):
        tree = tree.this
    if not isinstance(tree, exp.Select):
        return None
    names = []
    for p in tree.expressions:
        if isinstance(p, exp.Alias):
            names.append(p.alias)
        elif isinstance(p, exp.EQ) and isinstance(p.this, exp.Column) and not p.this.table:
            names.append(p.this.name)          # T-SQL `name = expr`
        elif isinstance(p, exp.Star) or (isinstance(p, exp.Column) and isinstance(p.this, exp.Star)):
            names.append(None)
        elif isinstance(p, exp.Column):
            names.append(p.name)
        else:
            names.append("")
    return names


def column_names(names, pg_names, case_map):
    """Result names for the client: the T-SQL ones, `*` expanded with the schema's spelling."""
    spelled = [case_map.get(n, n) for n in pg_names]
    if names is None or names.count(None) > 1 or len(names) - names.count(None) > len(pg_names):
        return spelled
    out, i = [], 0
    for n in names:
        if n is None:
            k = len(pg_names) - (len(names) - 1)
            out.extend(spelled[i:i + k])
            i += k
        else:
            out.append(n)
            i += 1
    return out if len(out) == len(pg_names) else spelled


# ---------------------------------------------------------------- mending sqlglot's translation

def _pg(template, **args):
    """A PostgreSQL expression from a template; the bare names in args stand for subtrees."""
    tree = sqlglot.parse_one(template, read="postgres")
    return tree.transform(lambda n: args[n.name].copy() if isinstance(n, exp.Column) and n.name in args else n,
                          copy=False)


_UNITS = {"year": "year", "yy": "year", "yyyy": "year", "quarter": "quarter", "qq": "quarter", "q": "quarter",
          "month": "month", "mm": "month", "m": "month", "day": "day", "dd": "day", "d": "day",
          "dayofyear": "day", "dy": "day", "y": "day", "week": "week", "wk": "week", "ww": "week",
          "weekday": "day", "dw": "day", "hour": "hour", "hh": "hour", "minute": "minute", "mi": "minute",
          "n": "minute", "second": "second", "ss": "second", "s": "second", "millisecond": "millisecond",
          "ms": "millisecond"}

_SECONDS = {"hour": 3600, "minute": 60, "second": 1, "millisecond": 0.001}


def _unit(node):
    u = node.args.get("unit")
    u = (u.name if isinstance(u, exp.Expression) else str(u or "day")).lower()
    if u not in _UNITS:
        raise TsqlError("'%s' is not a recognized datepart option." % u, 155)
    return _UNITS[u]


def _is_text(n):
    return (isinstance(n, exp.Literal) and n.is_string) or isinstance(n, (exp.DPipe, exp.National)) or \
        (isinstance(n, exp.Cast) and n.to.this in (exp.DataType.Type.VARCHAR, exp.DataType.Type.NVARCHAR,
                                                    exp.DataType.Type.TEXT, exp.DataType.Type.CHAR,
                                                    exp.DataType.Type.NCHAR))


def _is_binary(n):
    """0x... (a '\\x...' literal after _substitute), a CAST(... AS VARBINARY) or its bytes."""
    return (isinstance(n, exp.Literal) and n.is_string and n.name.startswith("\\x")) or \
        (isinstance(n, exp.Cast) and n.to.this == exp.DataType.Type.VARBINARY) or \
        (isinstance(n, exp.Anonymous) and n.name.lower() == "convert_to")


_TYPES = {  # T-SQL type as sqlglot reads it -> the PostgreSQL type the stand-in uses
    exp.DataType.Type.BOOLEAN: "smallint",        # bit
    exp.DataType.Type.TINYINT: "int",
    exp.DataType.Type.SMALLINT: "int",
    exp.DataType.Type.FLOAT: "double precision",  # T-SQL float is 8 bytes; sqlglot writes REAL
    exp.DataType.Type.MONEY: "numeric(19, 4)",
    exp.DataType.Type.UNIQUEIDENTIFIER: "uuid",
    exp.DataType.Type.VARBINARY: "bytea",
    exp.DataType.Type.TIMESTAMP: "time",          # sqlglot reads T-SQL TIME as TIMESTAMP
}


def _mend(tree):
    def fix(n):
        if isinstance(n, exp.Identifier):                 # case-insensitive names, [brackets]
            return exp.Identifier(this=n.name.lower(), quoted=True)
        if isinstance(n, exp.Table) and n.args.get("hints"):
            n.set("hints", None)                          # WITH (NOLOCK) and other table hints
        if isinstance(n, exp.National):                   # N'x' is bpchar in PostgreSQL
            return exp.Literal.string(n.name)
        if isinstance(n, exp.EQ) and isinstance(n.parent, exp.Select) and n.arg_key == "expressions" \
                and isinstance(n.this, exp.Column) and not n.this.table:
            return exp.alias_(n.expression, n.this.name)  # SELECT name = expr
        if isinstance(n, exp.DataType) and n.this in _TYPES:
            return exp.DataType.build(_TYPES[n.this], dialect="postgres")
        if isinstance(n, exp.Count) and not isinstance(n.parent, exp.Window):  # COUNT is int in T-SQL, bigint in PostgreSQL
            return _pg("CAST(c AS INT)", c=exp.Count(this=n.this))
        if isinstance(n, exp.Window) and isinstance(n.this, exp.Count):         # COUNT(...) OVER (...) as well
            return _pg("CAST(w AS INT)", w=n)
        if isinstance(n, exp.Coalesce) and len(n.expressions) == 1 and isinstance(n.expressions[0], exp.Literal) \
                and n.expressions[0].name in ("0", "1"):  # ISNULL(bit, 0) stays bit
            n.set("expressions", [_pg("CAST(v AS SMALLINT)", v=n.expressions[0])])
        if isinstance(n, (exp.Create, exp.Into)) and isinstance(n.find(exp.Table), exp.Table) \
                and n.find(exp.Table).name.startswith("#") and (not isinstance(n, exp.Create) or n.args.get("kind", "").upper() == "TABLE"):
            n.set("temporary", True)                      # CREATE TABLE #t, SELECT ... INTO #t: a temporary table
        if isinstance(n, exp.Like) and any(isinstance(x, exp.Collate) and x.expression.name.lower() == "latin1_general_ci_ai"
                                           for x in (n.this, n.expression)):
            # LIKE under the case- and accent-insensitive collation, which PostgreSQL's LIKE refuses: ILIKE (case only)
            return exp.ILike(this=n.this.this if isinstance(n.this, exp.Collate) else n.this,
                             expression=n.expression.this if isinstance(n.expression, exp.Collate) else n.expression)
        if isinstance(n, exp.In) and isinstance(n.args.get("query"), exp.Select) \
                and n.args["query"].sql(dialect="tsql").upper() == "SELECT NULL WHERE 1 = 0":
            return exp.false()                            # x IN @list of an empty list (Dapper): an untyped NULL
        if isinstance(n, exp.Cast) and n.to.this == exp.DataType.Type.VARBINARY and not _is_binary(n.this):
            return _pg("convert_to(CAST(v AS TEXT), 'UTF8')", v=n.this)  # CAST(text AS VARBINARY): its bytes (UTF-8 here)
        if isinstance(n, exp.Add) and (_is_binary(n.this) or _is_binary(n.expression)):
            return exp.DPipe(this=n.this, expression=n.expression)  # 0xFFFE + CAST(x AS VARBINARY)
        if isinstance(n, exp.Add) and (_is_text(n.this) or _is_text(n.expression)):
            return exp.DPipe(this=n.this, expression=n.expression)  # 'a' + b
        if isinstance(n, exp.DateAdd):
            return _pg("(d) + (k) * INTERVAL '1 %s'" % _unit(n), d=n.this, k=n.expression)
        if isinstance(n, exp.DateDiff):
            u, a, b = _unit(n), n.expression, n.this
            if u == "year":
                return _pg("CAST(EXTRACT(YEAR FROM b) - EXTRACT(YEAR FROM a) AS INT)", a=a, b=b)
            if u == "month":
                return _pg("CAST((EXTRACT(YEAR FROM b) - EXTRACT(YEAR FROM a)) * 12 + EXTRACT(MONTH FROM b)"
                           " - EXTRACT(MONTH FROM a) AS INT)", a=a, b=b)
            if u == "day":
                return _pg("(CAST(b AS DATE) - CAST(a AS DATE))", a=a, b=b)
            if u in _SECONDS:
                return _pg("CAST(FLOOR(EXTRACT(EPOCH FROM DATE_TRUNC('%s', b) - DATE_TRUNC('%s', a)) / %s) AS INT)"
                           % (u, u, _SECONDS[u]), a=a, b=b)
            raise TsqlError("DATEDIFF(%s, ...) is not supported by the stand-in" % u)
        if isinstance(n, (exp.Year, exp.Month, exp.Day)):  # YEAR(x), MONTH(x), DAY(x)
            return _pg("CAST(EXTRACT(%s FROM x) AS INT)" % type(n).__name__.upper(), x=n.this)
        if isinstance(n, exp.CurrentTimestamp):           # GETDATE(): local time, no time zone
            return _pg("CAST(now() AS TIMESTAMP)")
        if isinstance(n, exp.Anonymous):
            name = n.name.upper()
            if name in ("GETUTCDATE", "SYSUTCDATETIME"):
                return _pg("timezone('UTC', now())")
            if name in ("SYSDATETIME",):
                return _pg("CAST(now() AS TIMESTAMP)")
            if name == "OBJECT_ID" and len(n.expressions) == 1 and isinstance(n.expressions[0], exp.Literal):
                o = n.expressions[0].name                 # OBJECT_ID('tempdb..#t') of a temporary table, OBJECT_ID('dbo.t')
                o = 'pg_temp."%s"' % o[8:].lower() if o.lower().startswith("tempdb..") else '"%s"' % o.split(".")[-1].strip("[]").lower()
                return _pg("to_regclass(%s)" % literal(o))
            if name == "SCOPE_IDENTITY":                  # numeric(38,0) as in SQL Server
                return _pg("CAST(lastval() AS NUMERIC(38, 0))")
            if name == "NEWID":
                return _pg("gen_random_uuid()")
            if name == "COUNT_BIG":
                return exp.Count(this=n.expressions[0] if n.expressions else exp.Star())
        return n

    def walk(n):
        # children first, so a mended node is built from mended parts
        for key, val in list(n.args.items()):
            if isinstance(val, exp.Expression):
                n.set(key, walk(val))
            elif isinstance(val, list):
                n.set(key, [walk(v) if isinstance(v, exp.Expression) else v for v in val])
        new = fix(n)
        return new

    return walk(tree)
