"""T-SQL to PostgreSQL for the SQL Server stand-in (see server.py).

A batch is cut into statements by a small lexer (T-SQL needs no ';' between statements). Each
statement gets its @parameters and @variables written in as literals, loses its `dbo.` prefixes and
its OUTPUT clause (which becomes RETURNING), and is then translated by sqlglot (read="tsql",
write="postgres"). Where sqlglot 10.6's translation of a construct is wrong, `_mend` rewrites that
construct in the parsed tree before PostgreSQL text is written; each case says what it mends.

Names: the schema uses unquoted names, so PostgreSQL holds them in lower case; every identifier is
written lower case and quoted (so [bracketed] and reserved names work). The names of the result
columns are taken from the T-SQL text (alias or column as the query wrote it); `*` columns get the
name as the query spells it in an alias (of a derived table) or else as the schema files spell it
(`case_map`).

`bit` is PostgreSQL `smallint` (compares with 0 and 1, takes 0/1 on insert); the server sends every
smallint column back as TDS BIT. T-SQL's own tinyint/smallint become `integer` for that reason.

Some T-SQL constructs sqlglot 10.6 can't parse at all; they are rewritten before parsing: at token
level into T-SQL it parses (`_rewrite`: hints, COLLATE, APPLY, PIVOT, UNPIVOT, FOR XML PATH, a CREATE
TABLE's IDENTITY), or, for whole statement forms (EXEC, INSERT ... EXEC, UPDATE/DELETE ... FROM with
joins, MERGE), by translating their parts through sqlglot and writing the PostgreSQL statement around
them. Where T-SQL's meaning depends on a type (`+` of strings, a date plus a number, SUM of int), the
type of a column is taken from the schema files (`_schema`).
"""
import datetime
import decimal
import glob
import os
import re
import uuid

import sqlglot
from sqlglot import exp
from sqlglot.dialects.tsql import TSQL
from sqlglot.tokens import TokenType

SCHEMA_DIR = os.environ.get("SQLSERVER_SCHEMA_DIR") or os.path.join(
    os.path.dirname(os.path.abspath(__file__)), "..", "..", "001_MimerexServiceDeskServiceDeskWeb", "src",
    "App_Data", "Database")


class TsqlError(Exception):
    def __init__(self, message, number=50000):
        super().__init__(message)
        self.number = number


class _Parser(TSQL.Parser):
    """sqlglot's T-SQL reading, mended where it loses the meaning."""
    FUNCTIONS = {**TSQL.Parser.FUNCTIONS,
                 "DATEPART": lambda args: exp.Anonymous(this="DATEPART", expressions=args)}  # not FORMAT

    def _parse_limit(self, this=None, top=False):
        if top and self._match(TokenType.TOP):          # TOP (expression): sqlglot reads only a number
            if not self._match(TokenType.L_PAREN):
                return self.expression(exp.Limit, this=this, expression=self._parse_number())
            query = self._parse_select()
            limit = self.expression(exp.Limit, this=this, expression=self.expression(
                exp.Paren, this=self.expression(exp.Subquery, this=query) if query else self._parse_conjunction()))
            self._match_r_paren()
            return limit
        return super()._parse_limit(this, top)


class _Tokenizer(TSQL.Tokenizer):
    """nvarchar(max) stays apart from varchar(max) (sqlglot reads both as TEXT; both are written as TEXT),
    for CONVERT(nvarchar(max), binary)."""
    KEYWORDS = {**TSQL.Tokenizer.KEYWORDS, "NVARCHAR(MAX)": TokenType.LONGTEXT}


class _Tsql(TSQL):
    Parser = _Parser
    Tokenizer = _Tokenizer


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
# (OPEN, FETCH, CLOSE and DEALLOCATE start a statement when a cursor of that name was declared)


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
    stmts, cur, depth, cases, cursors = [], [], 0, 0, set()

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
        if depth == 0 and t.up == "CURSOR" and len(_sig(cur)) == 2 and first() == "DECLARE":
            cursors.add(_sig(cur)[1].up)            # OPEN/FETCH/CLOSE/DEALLOCATE of it start statements
        if depth == 0 and _sig(cur) and t.up in ("OPEN", "CLOSE", "DEALLOCATE", "FETCH"):
            words = [u.up for u in toks[i + 1:i + 8] if u.kind != "ws"] + [None] * 3   # FETCH NEXT FROM name
            if words[2 if t.up == "FETCH" else 0] in cursors:
                stmts.append(cur)
                cur = []
        elif depth == 0 and t.up in _STARTERS and _sig(cur):
            prev = _sig(cur)[-1]
            nxt = next((u for u in toks[i + 1:] if u.kind != "ws"), None)
            head = first()
            cont = (
                prev.up in ("UNION", "ALL", "EXCEPT", "INTERSECT", "THEN", "AS", "FOR")
                or (t.up in ("SELECT", "EXEC", "EXECUTE") and head == "INSERT"
                    and not any(seen(word) for word in ("VALUES", "SELECT", "EXEC", "EXECUTE")))
                or (t.up in ("SELECT", "INSERT", "UPDATE", "DELETE") and head == "WITH" and prev.text == ")"
                    and not any(u.up in ("SELECT", "INSERT", "UPDATE", "DELETE") for u in _top(cur)))
                or (t.up == "SET" and [u.up for u in _top(cur)].count("UPDATE") > [u.up for u in _top(cur)].count("SET"))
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
    """'if', 'while', 'else', 'block' (BEGIN of BEGIN ... END), 'end' or None for a statement's tokens."""
    sig = _sig(toks)
    head = sig[0].up
    if head == "BEGIN" and (len(sig) == 1 or (sig[1].up or "") not in ("TRAN", "TRANSACTION")):
        return "block"
    return {"IF": "if", "WHILE": "while", "ELSE": "else", "END": "end"}.get(head)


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
    """A translated statement: kind is 'sql', 'declare', 'begin', 'commit', 'rollback', 'noop' or, for a
    cursor, 'cursor' (its SELECT's tokens in decls), 'open', 'fetch' (into the variables of assign) or
    'close' (of the cursor named by cursor). For 'sql': pg (PostgreSQL text), names (result column names,
    None = PostgreSQL's), verb (SELECT/INSERT/UPDATE/DELETE/MERGE or None), assign (variables set from the
    last row) and spelling (lower-case name -> the query's own spelling of the columns it names with AS)."""

    def __init__(self, kind, pg=None, names=None, verb=None, assign=None, decls=None, spelling=None, cursor=None):
        self.kind, self.pg, self.names, self.verb, self.assign, self.decls = kind, pg, names, verb, assign, decls
        self.spelling, self.cursor = spelling or {}, cursor


def translate(toks, values, types, case_map):
    """Translate one statement. values: lower-case '@name' -> Python value (parameters and declared
    variables), types: '@name' -> declared T-SQL type text (DECLAREd variables, sp_executesql's
    parameters)."""
    sig = _sig(toks)
    head = sig[0].up
    if head in ("IF", "WHILE"):     # the condition, as the value of @@if
        toks = lex("SELECT [@@if] = CASE WHEN %s THEN 1 ELSE 0 END" % text_of(toks[toks.index(sig[0]) + 1:]))
    elif control(toks):
        return Statement("noop")
    elif head in ("BEGIN", "COMMIT", "ROLLBACK") and (len(sig) == 1 or (sig[1].up or "") in ("TRAN", "TRANSACTION", "WORK")):
        return Statement(head.lower())
    elif head == "SET" and len(sig) > 1 and sig[1].kind == "word":
        return Statement("noop")    # SET NOCOUNT ON, SET ANSI_NULLS ON, ...: session options
    elif head == "DECLARE" and len(sig) > 2 and sig[2].up == "CURSOR":   # DECLARE c CURSOR [options] FOR SELECT ...
        start = next(i for i, t in enumerate(toks) if t.up == "FOR")
        return Statement("cursor", cursor=sig[1].up, decls=toks[start + 1:])
    elif head in ("OPEN", "CLOSE", "DEALLOCATE"):
        return Statement("close" if head == "DEALLOCATE" else head.lower(), cursor=sig[1].up)
    elif head == "FETCH":           # FETCH NEXT FROM c INTO @a, @b
        return Statement("fetch", cursor=sig[3].up, assign=[t.text.lower() for t in sig[5:] if t.kind == "var"])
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
    elif head == "SELECT":          # SELECT @v = expr, ...: mark the targets as [@v]
        toks = _mark_assignments(toks)
    elif head in ("EXEC", "EXECUTE"):
        return Statement("sql", _exec(toks, values, types))
    elif head == "INSERT" and any(t.up in ("EXEC", "EXECUTE") for t in _top(toks)):   # INSERT INTO t EXEC proc ...
        k = next(i for i, t in enumerate(toks) if t.up in ("EXEC", "EXECUTE"))
        return Statement("sql", translate(toks[:k], values, types, case_map).pg + " " + _exec(toks[k:], values, types), verb="INSERT")

    toks, returning = _output_clause(toks)
    toks = _rewrite(lex(_substitute(toks, values, types)))
    if head == "MERGE":
        return Statement("sql", _merge(toks), verb="MERGE")
    dml = _dml_from(toks)
    if dml:
        return Statement("sql", dml[0], verb=dml[1])
    tree = _parse(text_of(toks))
    verb = {exp.Select: "SELECT", exp.Union: "SELECT", exp.Insert: "INSERT", exp.Update: "UPDATE",
            exp.Delete: "DELETE"}.get(type(tree))
    names = _names(tree)
    spelling = {a.alias.lower(): a.alias for a in tree.find_all(exp.Alias) if a.alias}
    pg = _mend(tree).sql(dialect="postgres")
    if returning:
        sel = _parse("SELECT " + _substitute(returning, values, types))
        names = _names(sel)
        pg += " RETURNING " + _mend(sel).sql(dialect="postgres")[len("SELECT "):]
        if any(t.up == "DELETED" for t in returning):
            pg = _old_values(tree, pg)
    assign = None
    if names and all(n and n.startswith("@") for n in names):
        assign, names = [n.lower() for n in names], None
    return Statement("sql", pg, names, verb, assign, spelling=spelling)


def _old_values(update, pg):
    """UPDATE ... RETURNING "deleted".x (OUTPUT DELETED.x): the values before the update come from the
    table joined once more (a FROM row is read as it was when the statement began), as one row value:
    UPDATE t SET ... FROM (SELECT ctid AS __ctid, t AS __row FROM t WHERE ...) AS deleted
    WHERE t.ctid = deleted.__ctid RETURNING (deleted.__row).x."""
    if update.args.get("from"):
        raise TsqlError("OUTPUT DELETED of an UPDATE ... FROM is not supported by the stand-in")
    table = update.this.sql(dialect="postgres")
    ref = exp.to_identifier(update.this.alias or update.this.name, quoted=True).sql(dialect="postgres")
    where = update.args.get("where")
    sets = ", ".join(e.sql(dialect="postgres") for e in update.expressions)
    returning = pg[pg.index(" RETURNING "):].replace('"deleted".', '("deleted"."__row").')
    return 'UPDATE %s SET %s FROM (SELECT ctid AS "__ctid", %s AS "__row" FROM %s%s) AS "deleted" WHERE %s.ctid = ' \
           '"deleted"."__ctid"%s' % (table, sets, ref, table, where.sql(dialect="postgres") if where else "", ref, returning)


def _parse(sql):
    try:
        return sqlglot.parse_one(sql, read=_Tsql)
    except Exception as e:          # sqlglot raises ParseError, and IndexError on some faults
        raise TsqlError("Incorrect syntax: %s" % str(e).splitlines()[0], 102)


def parameter_types(text):
    """sp_executesql's parameter list ('@a int, @b nvarchar(10) OUTPUT') -> {'@a': 'int', ...}."""
    return {name: re.sub(r"(?i)\s+OUT(PUT)?$", "", typ) for name, typ, _ in _declarations(lex(text))}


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
    can't parse OUTPUT): the clause is cut out and comes back as the columns for RETURNING. An
    UPDATE's DELETED.x (the value before) stays as it is (see _old_values)."""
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
    out, rows = [], ("INSERTED",) if _sig(toks)[0].up == "UPDATE" else ("INSERTED", "DELETED")
    for i, t in enumerate(cols):     # INSERTED.x / DELETED.x -> x
        if t.up in rows and i + 1 < len(cols) and cols[i + 1].text == ".":
            continue
        if t.text == "." and i > 0 and cols[i - 1].up in rows:
            continue
        out.append(t)
    return toks[:start] + toks[end:], out


_TEXT_TYPE = re.compile(r"\s*(n?(var)?char|n?text|xml|sysname)\b", re.I)
_GLOBALS = {"@@trancount": 0, "@@rowcount": 0, "@@fetch_status": -1,
            "@@datefirst": 7}                          # us_english, the session language (server.py)


def _substitute(toks, values, types):
    """Parameters and variables become literals; `dbo.` prefixes go (sqlglot can't parse
    `dbo.fn(...) alias`, and PostgreSQL has no schema dbo). A NULL of a declared type other than
    text keeps its type (PostgreSQL takes a bare NULL in a UNION or DISTINCT list for text)."""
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
            elif name in _GLOBALS:                      # @@ROWCOUNT, @@FETCH_STATUS, ...: kept by the server
                t = Tok("num", str(values.get(name, _GLOBALS[name])))
            elif name in values and values[name] is None and not _TEXT_TYPE.match(types.get(name) or "nvarchar"):
                t = Tok("str", "CAST(NULL AS %s)" % types[name])
            elif name in values:
                t = Tok("str", literal(values[name]))
            else:
                raise TsqlError('Must declare the scalar variable "%s".' % t.text, 137)
        out.append(t)
    return "".join(t.text for t in out)


# ---------------------------------------------------------------- token-level rewrites before parsing

def _close(toks, i):
    """The index of the ')' that closes the '(' at i."""
    depth = 0
    for j in range(i, len(toks)):
        depth += (toks[j].text == "(") - (toks[j].text == ")")
        if depth == 0:
            return j
    raise TsqlError("Incorrect syntax: a ')' is missing.", 102)


def _open(toks, i):
    """The index of the '(' that the ')' at i closes."""
    depth = 0
    for j in range(i, -1, -1):
        depth += (toks[j].text == ")") - (toks[j].text == "(")
        if depth == 0:
            return j
    raise TsqlError("Incorrect syntax near ')'.", 102)


def _next(toks, i):
    """The index of the first significant token after i (len(toks) if none)."""
    return next((j for j in range(i + 1, len(toks)) if toks[j].kind != "ws"), len(toks))


def _prev(toks, i):
    return next((j for j in range(i - 1, -1, -1) if toks[j].kind != "ws"), -1)


def _top_at(toks):
    """The indexes of the significant tokens outside parentheses."""
    out, depth = [], 0
    for i, t in enumerate(toks):
        if t.text == ")":
            depth -= 1
        elif t.kind != "ws" and depth == 0:
            out.append(i)
        if t.text == "(":
            depth += 1
    return out


def _split_commas(toks):
    parts, start = [], 0
    for i in _top_at(toks):
        if toks[i].text == ",":
            parts.append(toks[start:i])
            start = i + 1
    return parts + [toks[start:]]


def _rewrite(toks):
    """Token-level mends of constructs sqlglot 10.6 can't parse: each leaves T-SQL it parses."""
    toks = _drop_hints(toks)
    while any(t.up == "PIVOT" for t in toks):
        toks = _pivot(toks)
    while any(t.up == "UNPIVOT" for t in toks):
        toks = _unpivot(toks)
    return _for_xml(_apply(_identity(toks)))


def _identity(toks):
    """CREATE TABLE's c int IDENTITY [(seed, increment)] -> c int GENERATED BY DEFAULT AS IDENTITY (sqlglot
    10.6 reads no IDENTITY; a temp table's counter of the rows that INSERT ... EXEC puts in)."""
    sig = _sig(toks)
    if not sig or sig[0].up != "CREATE":
        return toks
    out, i = [], 0
    while i < len(toks):
        if toks[i].up == "IDENTITY":
            out += lex("GENERATED BY DEFAULT AS IDENTITY")
            j = _next(toks, i)
            i = _close(toks, j) + 1 if j < len(toks) and toks[j].text == "(" else i + 1
        else:
            out.append(toks[i])
            i += 1
    return out


def _drop_hints(toks):
    """Drops what changes no result: OPTION (...) query hints, HASH/MERGE/LOOP join hints, COLLATE
    (the text columns are citext: case-insensitive already), CLUSTERED, a column's INDEX in CREATE
    TABLE and the `tempdb..` of temp table names."""
    out, i = [], 0
    while i < len(toks):
        t, j = toks[i], _next(toks, i)
        nxt = toks[j] if j < len(toks) else Tok("op", "")
        if t.up == "OPTION" and nxt.text == "(":
            i = _close(toks, j) + 1
        elif t.up in ("HASH", "MERGE", "LOOP", "REMOTE") and nxt.up == "JOIN":
            i += 1
        elif t.up == "COLLATE":
            i = j + 1
        elif t.up in ("CLUSTERED", "NONCLUSTERED"):
            i += 1
        elif t.up == "INDEX" and toks[_prev(toks, i)].up not in ("CREATE", "UNIQUE", "CLUSTERED", "NONCLUSTERED", "DROP"):
            i = j + 1                                   # c int INDEX ix: a column's index in CREATE TABLE
        elif t.up == "TEMPDB" and nxt.text == "." and toks[_next(toks, j)].text == ".":
            i = _next(toks, j) + 1
        else:
            out.append(t)
            i += 1
    return out


def _apply(toks):
    """CROSS APPLY x -> CROSS JOIN LATERAL x (CROSS JOIN of a table, which LATERAL refuses);
    OUTER APPLY x a -> LEFT JOIN LATERAL x a ON 1 = 1."""
    out, i = [], 0
    while i < len(toks):
        t, j = toks[i], _next(toks, i)
        if t.up in ("CROSS", "OUTER") and j < len(toks) and toks[j].up == "APPLY":
            k = _next(toks, j)                  # the applied item: a table's or a function's name, or (
            table = k < len(toks) and toks[k].kind in ("word", "ident")
            while table and _next(toks, k) < len(toks) and toks[_next(toks, k)].text == ".":
                k = _next(toks, _next(toks, k))
            table = table and (_next(toks, k) >= len(toks) or toks[_next(toks, k)].text != "(")
            out += lex("CROSS JOIN" if t.up == "CROSS" and table else "CROSS JOIN LATERAL" if t.up == "CROSS" else "LEFT JOIN LATERAL")
            if t.up == "OUTER":         # the ON goes after the applied item and its alias
                k = _next(toks, j)
                while toks[k].text != "(":      # a function's name
                    k = _next(toks, k)
                k = _close(toks, k)
                a = _next(toks, k)
                if a < len(toks) and toks[a].up == "AS":
                    a = _next(toks, a)
                if a < len(toks) and toks[a].kind in ("word", "ident") and toks[a].up not in _CLAUSES:
                    k = a
                    if _next(toks, k) < len(toks) and toks[_next(toks, k)].text == "(":
                        k = _close(toks, _next(toks, k))
                toks = toks[:k + 1] + lex(" ON 1 = 1") + toks[k + 1:]
            i = j + 1
        else:
            out.append(t)
            i += 1
    return out


_CLAUSES = {"WHERE", "GROUP", "ORDER", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER",
            "ON", "UNION", "EXCEPT", "INTERSECT", "FOR", "OPTION"}


def _pivot(toks):
    """(SELECT ...) a PIVOT (agg(v) FOR c IN ([x], [y])) p -> a grouped SELECT of the derived table's
    other columns with agg(CASE WHEN c = 'x' THEN v END) AS [x], ... as p."""
    i = next(i for i, t in enumerate(toks) if t.up == "PIVOT")
    a = _prev(toks, i)                                  # the derived table's alias
    b = _prev(toks, a)
    end_src = _prev(toks, b) if toks[b].up == "AS" else b
    if toks[end_src].text != ")":
        raise TsqlError("PIVOT of a table (not a derived table) is not supported by the stand-in")
    start_src = _open(toks, end_src)
    inner = text_of(toks[start_src + 1:end_src])
    p_open = _next(toks, i)
    p_close = _close(toks, p_open)
    body = _sig(toks[p_open + 1:p_close])               # agg ( v ) FOR c IN ( items )
    f = next(k for k, t in enumerate(body) if t.up == "FOR")
    agg, value, col = body[0].text, text_of(body[2:f - 1]), body[f + 1].text
    items = [t.text for t in body[f + 4:-1] if t.text != ","]
    drop = {value.strip("[]").lower(), col.strip("[]").lower()}
    others = ["[%s]" % n for n in _names(_parse(inner)) if n and n.lower() not in drop]
    cols = others + ["%s(CASE WHEN %s = '%s' THEN %s END) AS %s" % (agg, col, it.strip("[]").replace("'", "''"),
                                                                    value, it) for it in items]
    sql = "(SELECT %s FROM (%s) AS %s%s)" % (", ".join(cols), inner, toks[a].text,
                                            " GROUP BY " + ", ".join(others) if others else "")
    return toks[:start_src] + lex(sql) + toks[p_close + 1:]


def _unpivot(toks):
    """t UNPIVOT (v FOR n IN (c1, c2)) u -> t CROSS JOIN LATERAL (the non-null (n, v) pairs of t's
    columns c1, c2) u: the other columns of t stay as they are."""
    i = next(i for i, t in enumerate(toks) if t.up == "UNPIVOT")
    src = toks[_prev(toks, i)].text                     # the table's alias (or name)
    p_open = _next(toks, i)
    p_close = _close(toks, p_open)
    body = _sig(toks[p_open + 1:p_close])               # v FOR n IN ( c1, c2 )
    value, name = body[0].text, body[2].text
    cols = [t.text for t in body[5:-1] if t.text != ","]
    alias = toks[_next(toks, p_close)].text
    pairs = ", ".join("('%s', %s.%s)" % (c.strip("[]"), src, c) for c in cols)
    sql = " CROSS JOIN LATERAL (SELECT * FROM (VALUES %s) AS %s (%s, %s) WHERE %s IS NOT NULL) AS %s" % (
        pairs, alias, name, value, value, alias)
    return toks[:i] + lex(sql) + toks[_next(toks, p_close) + 1:]


def _for_xml(toks):
    """SELECT ... FOR XML PATH('p')[, TYPE][, ROOT('r')] [...).value('.', type)]: the SELECT gets a last column
    __XMLPATH('p', TYPE?, value?, 'r'), which _mend turns into the aggregate of the rows as XML text."""
    for i, t in enumerate(toks):
        j = _next(toks, i)
        if t.up == "FOR" and j < len(toks) and toks[j].up == "XML":
            break
    else:
        return toks
    k = _next(toks, j)                                  # PATH
    path, end = "row", k
    if _next(toks, k) < len(toks) and toks[_next(toks, k)].text == "(":
        end = _close(toks, _next(toks, k))
        path = text_of(toks[_next(toks, k) + 1:end]).strip("'")
    typed, root = False, ""
    while _next(toks, end) < len(toks) and toks[_next(toks, end)].text == "," and \
            toks[_next(toks, _next(toks, end))].up in ("TYPE", "ROOT"):   # the directives, in any order
        end = _next(toks, _next(toks, end))
        typed = typed or toks[end].up == "TYPE"
        if toks[end].up == "ROOT":                      # ROOT or ROOT('r')
            root, j = "root", _next(toks, end)
            if j < len(toks) and toks[j].text == "(":
                root, end = text_of(toks[j + 1:_close(toks, j)]).strip("'"), _close(toks, j)
    depth, s = 0, i                                     # the SELECT the clause belongs to
    while s > 0 and not (depth == 0 and toks[s].up == "SELECT"):
        s -= 1
        depth += (toks[s].text == ")") - (toks[s].text == "(")
    frm = next((f for f in _top_at(toks[s:i]) if toks[s + f].up == "FROM"), i - s) + s
    value = False                                       # ).value('.', 'nvarchar(max)') after the subquery
    close = next((c for c in range(end + 1, len(toks)) if toks[c].text == ")" and
                  sum((u.text == "(") - (u.text == ")") for u in toks[end + 1:c]) == 0), None)
    after = toks[close + 1:] if close is not None else []
    if close is not None and [u.text.lower() for u in _sig(after)[:2]] == [".", "value"]:
        value = True
        v_open = _next(toks, _next(toks, _next(toks, close)))
        toks = toks[:close + 1] + toks[_close(toks, v_open) + 1:]
    marker = lex(", __XMLPATH('%s', %d, %d, '%s') " % (path, typed, value, root))
    return _for_xml(toks[:frm] + marker + toks[frm:i] + toks[end + 1:])


# ---------------------------------------------------------------- statement forms sqlglot can't read

def _expr(text):
    """PostgreSQL text of a T-SQL expression."""
    return _mend(_parse("SELECT " + text)).expressions[0].sql(dialect="postgres")


def _cond(text):
    """PostgreSQL text of a T-SQL condition."""
    return _mend(_parse("SELECT 1 WHERE " + text)).args["where"].this.sql(dialect="postgres")


def _from_item(text):
    """PostgreSQL text of a T-SQL table (with alias, column list, joins)."""
    return _mend(_parse("SELECT 1 FROM " + text)).sql(dialect="postgres")[len("SELECT 1 FROM "):]


def _column(toks):
    """A target column as PostgreSQL names it: `t.[Col]` -> "col"."""
    return '"%s"' % _sig(toks)[-1].text.strip('[]"').lower()


def _exec(toks, values, types):
    """EXEC proc a, @p = b: a stored procedure is the PostgreSQL function of that name (see the header
    of schema.sql), called with positional or named (p => b) arguments; its rows are the result."""
    sig = _sig(toks)
    k = 1
    while k + 1 < len(sig) and sig[k + 1].text == ".":
        k += 2
    name = ".".join('"%s"' % t.text.strip('[]"').lower() for t in sig[1:k + 1:2] if t.text.strip('[]"').lower() != "dbo")
    args = []
    rest = toks[toks.index(sig[k]) + 1:]
    for part in _split_commas(rest) if _sig(rest) else []:
        part = [t for t in part if t.up not in ("OUTPUT", "OUT")]
        p = _sig(part)
        if len(p) > 1 and p[0].kind == "var" and p[1].text == "=":
            args.append('"%s" => %s' % (p[0].text[1:].lower(), _expr(_substitute(part[part.index(p[1]) + 1:], values, types))))
        else:
            args.append(_expr(_substitute(part, values, types)))
    return "SELECT * FROM %s(%s)" % (name, ", ".join(args))


def _dml_from(toks):
    """UPDATE x SET ... FROM ... and DELETE x FROM ...: sqlglot 10.6 reads no joins there (nor DELETE's
    alias). The FROM part is read as a SELECT's; when it names the target (by alias or table name), the
    table comes once more as the row to change: UPDATE tbl AS "__t" SET c = ... FROM <from>
    WHERE "__t".ctid = alias.ctid AND (<where>). Returns (PostgreSQL text, verb) or None."""
    top = _top_at(toks)
    verb = next((i for i in top if toks[i].up in ("UPDATE", "DELETE", "SELECT", "INSERT")), None)
    if verb is None or toks[verb].up not in ("UPDATE", "DELETE"):
        return None
    after = [i for i in top if i > verb]
    if toks[verb].up == "UPDATE":
        set_ = next((i for i in after if toks[i].up == "SET"), None)
        frm = next((i for i in after if set_ and i > set_ and toks[i].up == "FROM"), None)
        if frm is None:
            return None
        target = toks[verb + 1:set_]
        assigns = _split_commas(toks[set_ + 1:frm])
        lhs = [a[:a.index(next(t for t in a if t.text == "="))] for a in assigns]
        rhs = [text_of(a[a.index(next(t for t in a if t.text == "=")) + 1:]) for a in assigns]
    else:
        start = after[0] + 1 if toks[after[0]].up == "FROM" else verb + 1
        frm = next((i for i in after if i >= start and toks[i].up == "FROM"), None)
        if frm is None:
            return None
        target, rhs = toks[start:frm], ["1"]
    tree = _mend(_parse("%s SELECT %s FROM %s" % (text_of(toks[:verb]), ", ".join(rhs), text_of(toks[frm + 1:]))))
    with_, where = tree.args.get("with"), tree.args.get("where")
    exprs = [e.sql(dialect="postgres") for e in tree.expressions]
    tree.set("with", None)
    tree.set("where", None)
    tree.set("expressions", [exp.Literal.number(1)])
    from_ = tree.sql(dialect="postgres")[len("SELECT 1 FROM "):]
    name = _sig(target)[-1].text.strip('[]"').lower()
    tables = [t for t in tree.args["from"].expressions + [j.this for j in tree.args.get("joins") or []]
              if isinstance(t, exp.Table)]
    tables = [t for t in tables if t.alias == name] or [t for t in tables if t.name == name and not t.alias]
    conds = [where.this.sql(dialect="postgres")] if where else []
    if tables:
        conds.insert(0, '"__t".ctid = "%s".ctid' % name)
        table = exp.Table(this=tables[0].this.copy(), db=tables[0].args.get("db")).sql(dialect="postgres") + ' AS "__t"'
    else:
        table = _from_item(text_of(target))
    cond = " WHERE " + " AND ".join("(%s)" % c if len(conds) > 1 else c for c in conds) if conds else ""
    head = with_.sql(dialect="postgres") + " " if with_ else ""
    if toks[verb].up == "UPDATE":
        sets = ", ".join("%s = %s" % (_column(c), e) for c, e in zip(lhs, exprs))
        return "%sUPDATE %s SET %s FROM %s%s" % (head, table, sets, from_, cond), "UPDATE"
    if tables:
        # The rows of the FROM's own alias: a column named without its table is the FROM's, as in T-SQL (with USING
        # the target's second copy made it ambiguous).
        where_ = " WHERE " + where.this.sql(dialect="postgres") if where else ""
        return '%sDELETE FROM %s WHERE "__t".ctid IN (SELECT "%s".ctid FROM %s%s)' % (head, table, name, from_, where_), "DELETE"
    return "%sDELETE FROM %s USING %s%s" % (head, table, from_, cond), "DELETE"


def _merge(toks):
    """MERGE [INTO] t USING s ON c WHEN ...: PostgreSQL 15 has MERGE, but no WHEN NOT MATCHED BY
    SOURCE: such a clause becomes a DELETE (or UPDATE) of the target rows no source row matches, run
    before the MERGE (whose other clauses touch none of those rows)."""
    top = _top_at(toks)
    at = lambda word, start=0: next(i for i in top if i >= start and toks[i].up == word)
    start = _next(toks, top[0])
    if toks[start].up == "INTO":
        start = _next(toks, start)
    using = at("USING")
    on = at("ON", using)
    whens = [i for i in top if toks[i].up == "WHEN"] + [len(toks)]
    target, source = _from_item(text_of(toks[start:using])), _from_item(text_of(toks[using + 1:on]))
    on_pg = _cond(text_of(toks[on + 1:whens[0]]))
    before, clauses = [], []
    for w, w_end in zip(whens, whens[1:]):
        part = toks[w + 1:w_end]
        then = next(i for i in _top_at(part) if part[i].up == "THEN")
        words = [t.up for t in _sig(part[:then])]
        cond = next((i for i in _top_at(part[:then]) if part[i].up == "AND"), None)
        extra = _cond(text_of(part[cond + 1:then])) if cond is not None else None
        action = part[then + 1:]
        kind = _sig(action)[0].up
        if kind == "UPDATE":
            sets = []
            for a in _split_commas(action[action.index(next(t for t in action if t.up == "SET")) + 1:]):
                eq = a.index(next(t for t in a if t.text == "="))
                sets.append("%s = %s" % (_column(a[:eq]), _expr(text_of(a[eq + 1:]))))
            do = "UPDATE SET " + ", ".join(sets)
        elif kind == "DELETE":
            do = "DELETE"
        else:                                           # INSERT (cols) VALUES (exprs)
            c_open = next(i for i, t in enumerate(action) if t.text == "(")
            c_close = _close(action, c_open)
            cols = ", ".join(_column(c) for c in _split_commas(action[c_open + 1:c_close]))
            v_open = next(i for i in range(c_close + 1, len(action)) if action[i].text == "(")
            vals = ", ".join(_expr(text_of(v)) for v in _split_commas(action[v_open + 1:_close(action, v_open)]))
            do = "INSERT (%s) VALUES (%s)" % (cols, vals)
        if words[:4] == ["NOT", "MATCHED", "BY", "SOURCE"]:
            unmatched = "NOT EXISTS (SELECT 1 FROM %s WHERE %s)" % (source, on_pg)
            where = " WHERE %s%s" % (extra + " AND " if extra else "", unmatched)
            before.append(("DELETE FROM %s" % target if kind == "DELETE" else "UPDATE %s %s" % (target, do[7:])) + where)
        else:
            clauses.append("WHEN %sMATCHED%s THEN %s" % ("NOT " if words[0] == "NOT" else "", " AND " + extra if extra else "", do))
    if clauses:
        before.append("MERGE INTO %s USING %s ON %s %s" % (target, source, on_pg, " ".join(clauses)))
    return "; ".join(before)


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


_SCHEMA_TYPES = {"citext": "text", "text": "text", "varchar": "text", "character": "text", "char": "text",
                 "xml": "text", "integer": "int", "int": "int", "int4": "int", "bigint": "bigint", "int8": "bigint",
                 "smallint": "bit", "timestamp": "datetime", "timestamptz": "datetime", "date": "datetime",
                 "numeric": "numeric", "decimal": "numeric", "double": "float", "real": "float", "bytea": "binary",
                 "uuid": "uuid", "boolean": "bool", "time": "time"}
_SCHEMA = None


def _schema():
    """From the schema files: (lower-case column name -> its type ('text', 'int', 'bit', 'datetime', ...:
    _SCHEMA_TYPES) where every table and function result that has a column of that name gives it the
    same type (a view's columns mostly bear the names of its tables'), lower-case table name -> its
    columns in order, as (name, is identity))."""
    global _SCHEMA
    if _SCHEMA is None:
        seen, tables = {}, {}
        for path in sorted(glob.glob(os.path.join(SCHEMA_DIR, "*.sql"))):
            with open(path, encoding="utf-8") as f:
                text = f.read()
            bodies = re.findall(r"CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?([\w.]+)\s*\((.*?)\n\s*\);", text, re.S | re.I)
            bodies += [(None, b) for b in re.findall(r"RETURNS\s+TABLE\s*\(((?:[^()]|\([^()]*\))*)\)", text, re.I)]
            cols = [(table, c) for table, body in bodies for c in re.split(r",(?![^(]*\))", body)]
            cols += re.findall(r"ALTER\s+TABLE\s+(?:IF\s+EXISTS\s+)?([\w.]+)\s+ADD\s+(?:COLUMN\s+)?(?:IF\s+NOT\s+EXISTS\s+)?"
                               r"(\w+\s+[^,;]+)", text, re.I)
            for table, c in cols:
                m = re.match(r"\s*(\w+)\s+(\w+)", c)
                if m and m.group(1).upper() not in ("PRIMARY", "UNIQUE", "CONSTRAINT", "FOREIGN", "CHECK"):
                    seen.setdefault(m.group(1).lower(), set()).add(_SCHEMA_TYPES.get(m.group(2).lower()))
                    if table:
                        tables.setdefault(table.lower(), []).append((m.group(1).lower(), "IDENTITY" in c.upper()))
        _SCHEMA = {name: types.pop() for name, types in seen.items() if len(types) == 1}, tables
    return _SCHEMA


_T = exp.DataType.Type
_CAST_TYPES = {_T.VARCHAR: "text", _T.NVARCHAR: "text", _T.TEXT: "text", _T.LONGTEXT: "text", _T.CHAR: "text", _T.NCHAR: "text",
               _T.INT: "int", _T.BIGINT: "bigint", _T.SMALLINT: "bit", _T.BOOLEAN: "bit",  # (after _TYPES)
               _T.DATETIME: "datetime", _T.TIMESTAMP: "datetime", _T.DATE: "datetime", _T.DECIMAL: "numeric",
               _T.FLOAT: "float", _T.DOUBLE: "float", _T.VARBINARY: "binary", _T.BINARY: "binary"}
_FUNCTION_TYPES = {"LEFT": "text", "RIGHT": "text", "LTRIM": "text", "RTRIM": "text", "REPLACE": "text",
                   "STUFF": "text", "CHAR": "text", "NCHAR": "text", "SPACE": "text", "REVERSE": "text",
                   "GETUTCDATE": "datetime", "GETDATE": "datetime", "SYSUTCDATETIME": "datetime",
                   "SYSDATETIME": "datetime", "TIMEZONE": "datetime"}


def _type(n, aliases, tables=()):
    """The type ('text', 'int', 'datetime', ...: _SCHEMA_TYPES) of an expression as its form or the
    schema tells it, or None. aliases: the statement's column aliases (name -> expression), for the
    columns of derived tables; tables: the names that qualify the schema's tables there (their columns
    are theirs, not an alias's of the same name)."""
    if isinstance(n, (exp.Paren, exp.Alias, exp.Max, exp.Min, exp.Sum)):
        return _type(n.this, aliases, tables)
    if isinstance(n, exp.Literal):
        return "text" if n.is_string else "int" if n.name.isdigit() else "numeric"
    if isinstance(n, (exp.National, exp.DPipe, exp.Concat, exp.Upper, exp.Lower, exp.Substring, exp.Trim,
                      exp.Repeat, exp.GroupConcat)):
        return "text"
    if isinstance(n, exp.Cast):
        return _CAST_TYPES.get(n.to.this)
    if isinstance(n, exp.Column):
        name = n.name.lower()
        if name in _schema()[0] or name not in aliases or n.table.lower() in tables:
            return _schema()[0].get(name)
        return _type(aliases[name], {k: v for k, v in aliases.items() if k != name}, tables)
    if isinstance(n, (exp.Count, exp.Length)):
        return "int"
    if isinstance(n, (exp.CurrentTimestamp, exp.DateAdd)):
        return "datetime"
    if isinstance(n, exp.Anonymous):
        return _FUNCTION_TYPES.get(n.name.upper())
    if isinstance(n, exp.Subquery) and isinstance(n.this, exp.Select):
        return _type(n.this.expressions[0], aliases, tables)
    parts = []
    if isinstance(n, exp.Coalesce):
        parts = [n.this] + n.expressions
    elif isinstance(n, exp.Case):
        parts = [i.args["true"] for i in n.args["ifs"]] + [n.args.get("default")]
    elif isinstance(n, (exp.Add, exp.Sub)):
        parts = [n.this, n.expression]
    types = [t for t in (_type(p, aliases, tables) for p in parts if p) if t in _PRECEDENCE]
    return max(types, key=_PRECEDENCE.index) if types else None


_PRECEDENCE = ["binary", "text", "uuid", "bit", "int", "bigint", "numeric", "float", "time", "datetime"]  # T-SQL's, low to high


_NUMBERS = ("int", "bigint", "bit", "numeric", "float")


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


_PARTS = {"year": "YEAR", "yy": "YEAR", "yyyy": "YEAR", "quarter": "QUARTER", "qq": "QUARTER", "q": "QUARTER",
          "month": "MONTH", "mm": "MONTH", "m": "MONTH", "dayofyear": "DOY", "dy": "DOY", "y": "DOY",
          "day": "DAY", "dd": "DAY", "d": "DAY", "week": "WEEK", "wk": "WEEK", "ww": "WEEK", "weekday": "DOW",
          "dw": "DOW", "hour": "HOUR", "hh": "HOUR", "minute": "MINUTE", "mi": "MINUTE", "n": "MINUTE",
          "second": "SECOND", "ss": "SECOND", "s": "SECOND", "millisecond": "MILLISECONDS", "ms": "MILLISECONDS"}


def _datepart(name, args):
    """DATEPART(part, d), YEAR(d), MONTH(d), DAY(d): a whole number. Weekdays count from Sunday = 1
    and weeks from the one holding 1 January (@@DATEFIRST 7, us_english)."""
    part, d = (args[0].name.lower(), args[1]) if name == "DATEPART" else (name.lower(), args[0])
    if part not in _PARTS:
        raise TsqlError("'%s' is not a recognized datepart option." % part, 155)
    field = _PARTS[part]
    if field == "DOW":
        return _pg("CAST(EXTRACT(DOW FROM d) AS INT) + 1", d=d)
    if field == "WEEK":
        return _pg("CAST(FLOOR((EXTRACT(DOY FROM d) + EXTRACT(DOW FROM DATE_TRUNC('year', d)) - 1) / 7) AS INT) + 1", d=d)
    if field == "MILLISECONDS":
        return _pg("CAST(FLOOR(EXTRACT(MILLISECONDS FROM d)) AS INT) % 1000", d=d)
    return _pg("CAST(FLOOR(EXTRACT(%s FROM d)) AS INT)" % field, d=d)


def _as_xml(v):
    return exp.Cast(this=v, to=exp.DataType(this=exp.DataType.Type.XML))


def _xml_path(sel):
    """A SELECT ending in __XMLPATH('p', typed, value) (see _for_xml) becomes the one row FOR XML PATH
    gives: its rows concatenated in its order, each as <p>...</p> (no element for p = ''), each column
    as <name>value</name> or, unnamed or [text()], bare; NULLs left out; text escaped for XML unless
    read back with .value('.', ...) or of type xml. With ROOT('r') the rows are in <r>...</r>; with TYPE the result is PostgreSQL xml."""
    path, typed, value, root = [a.name for a in sel.expressions[-1].expressions]
    parts = []
    for e in sel.expressions[:-1]:
        v = e.this if isinstance(e, exp.Alias) else e
        name = e.alias if isinstance(e, exp.Alias) else e.name if isinstance(e, exp.Column) else ""
        xml = isinstance(v, exp.Subquery) and isinstance(v.this.expressions[0], exp.Cast) and \
            v.this.expressions[0].to.this == exp.DataType.Type.XML
        if value == "1" or xml:
            text = _pg("CAST(v AS TEXT)", v=v)
        else:                                           # else a value of type xml (a function's) is markup as well
            text = _pg("CASE WHEN CAST(PG_TYPEOF(v) AS TEXT) = 'xml' THEN CAST(v AS TEXT) ELSE "
                       "REPLACE(REPLACE(REPLACE(CAST(v AS TEXT), '&', '&amp;'), '<', '&lt;'), '>', '&gt;') END", v=v)
        if name and name != "text()":
            text = exp.DPipe(this=exp.DPipe(this=exp.Literal.string("<%s>" % name), expression=text),
                             expression=exp.Literal.string("</%s>" % name))
        parts.append(text)
    row = exp.Anonymous(this="CONCAT", expressions=parts)
    if path:
        row = exp.DPipe(this=exp.DPipe(this=exp.Literal.string("<%s>" % path), expression=row),
                        expression=exp.Literal.string("</%s>" % path))
    rooted = lambda v: exp.DPipe(this=exp.DPipe(this=exp.Literal.string("<%s>" % root), expression=v),
                                 expression=exp.Literal.string("</%s>" % root)) if root else v   # (no rows: NULL, as in SQL Server)
    if not sel.args.get("from"):                        # one row (an aggregate here would be the outer query's)
        sel.set("expressions", [_as_xml(rooted(row)) if typed == "1" and value != "1" else rooted(row)])
        return sel
    order = sel.args.get("order")
    agg = rooted(exp.GroupConcat(this=exp.Order(this=row, expressions=order.expressions) if order else row,
                                 separator=exp.Literal.string("")))
    if typed == "1" and value != "1":
        agg = _as_xml(agg)
    sel.set("expressions", [agg])
    sel.set("order", None)
    return sel


def _bit(n):
    """'True' / 'False' where a bit is wanted: T-SQL converts them to 1 / 0 (PostgreSQL refuses them as
    smallint); also as the value of a parenthesis, a one-column subquery or a CASE's branches."""
    if isinstance(n, exp.Literal) and n.is_string and n.name.lower() in ("true", "false"):
        return _pg("CAST(%d AS SMALLINT)" % (n.name.lower() == "true"))
    if isinstance(n, exp.Paren):
        n.set("this", _bit(n.this))
    if isinstance(n, exp.Subquery) and isinstance(n.this, exp.Select) and len(n.this.expressions) == 1:
        n.this.set("expressions", [_bit(n.this.expressions[0])])
    if isinstance(n, exp.Case):
        for i in n.args["ifs"]:
            i.set("true", _bit(i.args["true"]))
        if n.args.get("default"):
            n.set("default", _bit(n.args["default"]))
    return n


_PG_TYPES = {"text": "TEXT", "int": "INT", "bigint": "BIGINT", "bit": "SMALLINT", "numeric": "NUMERIC",
             "float": "DOUBLE PRECISION", "datetime": "TIMESTAMP"}


def _branches(n):
    """The SELECTs whose columns a UNION's rows are (through SELECT * FROM (...) of one derived table)."""
    if isinstance(n, (exp.Union, exp.Subquery)):
        return _branches(n.this) + (_branches(n.expression) if isinstance(n, exp.Union) else [])
    frm = n.args.get("from") if isinstance(n, exp.Select) else None
    if frm and [type(e) for e in n.expressions] == [exp.Star] and len(frm.expressions) == 1 \
            and isinstance(frm.expressions[0], exp.Subquery) and not n.args.get("joins"):
        return _branches(frm.expressions[0].this)
    return [n] if isinstance(n, exp.Select) else []


def _union_types(union, typ):
    """A UNION's column takes the type of highest precedence of its branches', as in T-SQL: a text beside a
    number is converted to the number, a bare NULL (text in a derived table in PostgreSQL) to the type."""
    selects = _branches(union)
    if len({len(s.expressions) for s in selects}) != 1:
        return
    for cells in zip(*[[e.this if isinstance(e, exp.Alias) else e for e in s.expressions] for s in selects]):
        types = [t for t in map(typ, cells) if t in _PG_TYPES]
        top = max(types, key=_PRECEDENCE.index) if types else None
        for cell in cells:
            if top and (isinstance(cell, exp.Null) or (typ(cell) == "text" and top in _NUMBERS)):
                cell.replace(exp.Cast(this=cell.copy(), to=exp.DataType.build(_PG_TYPES[top], dialect="postgres")))


def _mend(tree):
    aliases = {a.alias.lower(): a.this for a in tree.find_all(exp.Alias) if a.alias}
    tables = {t.alias_or_name.lower() for t in tree.find_all(exp.Table) if t.name.lower() in _schema()[1]}

    def typ(n):
        return _type(n, aliases, tables)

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
        if isinstance(n, exp.Cast) and _CAST_TYPES.get(n.to.this) == "bit":
            n.set("this", _bit(n.this))                   # CONVERT(bit, 'False')
        if isinstance(n, exp.Case) and typ(n) == "bit":
            _bit(n)                                       # CASE ... THEN 'False' ... THEN bit END
        if isinstance(n, exp.DataType) and n.this in _TYPES:
            return exp.DataType.build(_TYPES[n.this], dialect="postgres")
        if isinstance(n, exp.Count) and not isinstance(n.parent, exp.Window):  # COUNT is int in T-SQL, bigint in PostgreSQL
            return _pg("CAST(c AS INT)", c=exp.Count(this=n.this))
        if isinstance(n, exp.Window) and isinstance(n.this, exp.Count):         # COUNT(...) OVER (...) as well
            return _pg("CAST(w AS INT)", w=n)
        if isinstance(n, exp.Coalesce) and len(n.expressions) == 1 and isinstance(n.expressions[0], exp.Literal) \
                and n.expressions[0].name in ("0", "1"):  # ISNULL(bit, 0) stays bit
            n.set("expressions", [_pg("CAST(v AS SMALLINT)", v=n.expressions[0])])
        if isinstance(n, exp.In) and isinstance(n.args.get("query"), exp.Select) \
                and [type(e) for e in n.args["query"].expressions] == [exp.Null] and n.args["query"].args.get("where") \
                and n.args["query"].args["where"].sql() == "WHERE 1 = 0":
            return _pg("1 = 0")                           # x IN (SELECT NULL WHERE 1 = 0): Dapper's empty list
        if isinstance(n, exp.Anonymous) and n.name.upper() == "REPLACE":    # REPLACE(s, '$1', number): its text
            n.set("expressions", [_pg("CAST(v AS TEXT)", v=e) if typ(e) in _NUMBERS else e for e in n.expressions])
        if isinstance(n, (exp.Add, exp.Sub, exp.Neg)) and all(isinstance(v, exp.Null) for v in n.args.values() if v):
            return exp.Null()                             # NULL + NULL, -NULL: PostgreSQL can't type them
        if isinstance(n, exp.Add) and {"text", "binary"} & {typ(n.this), typ(n.expression)}:
            return exp.DPipe(this=n.this, expression=n.expression)  # 'a' + b
        if isinstance(n, (exp.Add, exp.Sub)) and (typ(n.this), typ(n.expression)) in \
                [("datetime", t) for t in _NUMBERS] + [(t, "datetime") for t in _NUMBERS if isinstance(n, exp.Add)]:
            d, k = (n.this, n.expression) if typ(n.this) == "datetime" else (n.expression, n.this)
            return _pg("(d) %s (k) * INTERVAL '1 day'" % ("+" if isinstance(n, exp.Add) else "-"), d=d, k=k)
        if isinstance(n, exp.Cast) and _CAST_TYPES.get(n.to.this) in _NUMBERS:   # days between (as datetime)
            days = lambda d: _pg("EXTRACT(EPOCH FROM (a - b)) / 86400", a=d.this, b=d.expression) \
                if isinstance(d, exp.Sub) and typ(d.this) == typ(d.expression) == "datetime" else d
            n.set("this", days(n.this))
            if isinstance(n.this, exp.Case):              # CAST(CASE WHEN ... THEN a - b ... END AS FLOAT)
                for i in n.this.args["ifs"]:
                    i.set("true", days(i.args["true"]))
        if isinstance(n, exp.Sum) and typ(n.this) == "int" and not isinstance(n.parent, exp.Window):
            return _pg("CAST(s AS INT)", s=exp.Sum(this=n.this))  # SUM of int is int in T-SQL, bigint in PostgreSQL
        if isinstance(n, exp.Window) and isinstance(n.this, exp.Sum) and typ(n.this.this) == "int":
            return _pg("CAST(w AS INT)", w=n)
        if isinstance(n, (exp.Year, exp.Month, exp.Day)):
            return _datepart(type(n).__name__.upper(), [n.this])
        if isinstance(n, exp.Length):                     # LEN: of any type, without trailing blanks
            return _pg("LENGTH(RTRIM(CAST(v AS TEXT)))", v=n.this)
        if isinstance(n, exp.Insert) and isinstance(n.this, exp.Table) and \
                any(identity for _, identity in _schema()[1].get(n.this.name, [])):   # INSERT t VALUES: not the identity
            n.set("this", exp.Schema(this=n.this, expressions=[exp.Identifier(this=c, quoted=True)
                                                                for c, identity in _schema()[1][n.this.name] if not identity]))
        if isinstance(n, exp.Union) and not isinstance(n.parent, exp.Union):
            _union_types(n, typ)
        if isinstance(n, exp.Create) and n.args["kind"].upper() == "TABLE" and n.find(exp.Table).name.startswith("#"):
            n.set("temporary", True)                      # CREATE TABLE #t: a temp table
        if isinstance(n, exp.Into) and n.this.name.startswith("#"):
            n.set("temporary", True)                      # SELECT ... INTO #t
        if isinstance(n, exp.With) and any(t.name == cte.alias for cte in n.expressions for t in cte.find_all(exp.Table)):
            n.set("recursive", True)                      # a CTE that reads itself
        if isinstance(n, exp.Select) and n.expressions and isinstance(n.expressions[-1], exp.Anonymous) \
                and n.expressions[-1].name.upper() == "__XMLPATH":
            return _xml_path(n)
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
        if isinstance(n, exp.TimeToStr) and typ(n.this) == "binary":   # CONVERT(varchar, binary, 1 | 2): hex digits
            return _pg("p || UPPER(ENCODE(b, 'hex'))", b=n.this, p=exp.Literal.string(
                "0x" if n.args["format"].name == "%m/%d/%y" else ""))
        if isinstance(n, exp.Cast) and _CAST_TYPES.get(n.to.this) in ("int", "bigint"):   # CAST(0x01 AS int), DECLARE @i int
            b = n.this.this if isinstance(n.this, exp.Paren) else n.this   # = 0x01: the bytes as a big-endian number (the
            if isinstance(b, exp.Cast) and typ(b) == "binary" and isinstance(b.this, exp.Literal):   # last 4 or 8), as SQL
                size = 4 if _CAST_TYPES[n.to.this] == "int" else 8                                 # Server reads them
                return exp.Literal.number(int.from_bytes((bytes(size) + bytes.fromhex(b.this.name[2:]))[-size:], "big", signed=True))
        if isinstance(n, exp.Cast) and typ(n.this) == "binary" and _CAST_TYPES.get(n.to.this) == "text":
            national = n.to.this in (_T.NVARCHAR, _T.NCHAR, _T.LONGTEXT)   # CONVERT(varchar, binary): the bytes as
            n.set("this", _pg("utf16le_text(b)" if national else "CONVERT_FROM(b, 'LATIN1')", b=n.this))  # characters; nvarchar: UTF-16LE
        if isinstance(n, exp.StrToTime):                  # CONVERT(datetime, s, style): no time zone
            return exp.Cast(this=n, to=exp.DataType.build("TIMESTAMP"))
        if isinstance(n, exp.CurrentTimestamp):           # GETDATE(): local time, no time zone
            return _pg("CAST(now() AS TIMESTAMP)")
        if isinstance(n, exp.Anonymous):
            name = n.name.upper()
            if name in ("GETUTCDATE", "SYSUTCDATETIME"):
                return _pg("timezone('UTC', now())")
            if name in ("SYSDATETIME",):
                return _pg("CAST(now() AS TIMESTAMP)")
            if name == "SCOPE_IDENTITY":                  # numeric(38,0) as in SQL Server
                return _pg("CAST(lastval() AS NUMERIC(38, 0))")
            if name == "NEWID":
                return _pg("gen_random_uuid()")
            if name == "COUNT_BIG":
                return exp.Count(this=n.expressions[0] if n.expressions else exp.Star())
            if name == "DATEPART":
                return _datepart(name, n.expressions)
            if name == "OBJECT_ID" and not isinstance(n.expressions[0], exp.Literal):   # a name built at run time -> its oid as int
                return _pg("CAST((SELECT c.oid FROM pg_class AS c WHERE c.oid = TO_REGCLASS(v)) AS INTEGER)", v=n.expressions[0])
            if name == "OBJECT_ID":                       # 'tempdb..#t', 'dbo.x' -> the regclass or NULL
                names = n.expressions[0].name.replace("tempdb..", "").split(".")
                return _pg("to_regclass(n)", n=exp.Literal.string(".".join(
                    '"%s"' % p.strip('[]"').lower() for p in names if p.strip('[]"').lower() != "dbo")))
            if name == "IDENT_CURRENT":                   # the last value of the table's identity column
                return _pg("CAST(COALESCE(pg_sequence_last_value(to_regclass(pg_get_serial_sequence(t, (SELECT attname"
                           " FROM pg_attribute WHERE attrelid = to_regclass(t) AND attidentity <> '')))), 1)"
                           " AS NUMERIC(38, 0))", t=exp.Literal.string(n.expressions[0].name.lower()))
            if name == "DATALENGTH":
                return _pg("OCTET_LENGTH(v)", v=n.expressions[0])
            if name in ("CHAR", "NCHAR"):
                return _pg("CHR(v)", v=n.expressions[0])
            if name == "SPACE":
                return _pg("REPEAT(' ', v)", v=n.expressions[0])
            if name == "STUFF":                           # STUFF(s, start, length, new)
                s, a, k, r = n.expressions
                return _pg("SUBSTRING(s, 1, a - 1) || r || SUBSTRING(s, a + k)", s=s, a=a, k=k, r=r)
            if name == "SYSDATETIMEOFFSET":
                return _pg("now()")
            if name == "RAND":
                return _pg("random()")
            if name == "FULLTEXTSERVICEPROPERTY":         # the stand-in has no full-text search
                return exp.Literal.number(0)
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
