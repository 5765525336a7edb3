/*
 * Loads the Firebird client library from an engine folder chosen by the last argument. It then
 * either creates a database and runs piped SQL, or opens an existing database and answers queries.
 * Every call shares one status vector, one database handle and one transaction handle held in
 * static fields, so the process works on a single connection and calls must run one after another.
 * Consulta prepares a statement, sizes an output descriptor, binds unmanaged buffers per column,
 * fetches rows and turns each value into text. MetaJson and SqlJson wrap those rows as JSON, which
 * Main or Servidor writes to standard output, and any error becomes a JSON object whose ok is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

// Ponte entre o QUAVONO PDV e o Firebird pela api de cliente (fbclient), carregada
// da pasta do motor escolhido.
// Consulta: SQL na entrada, JSON na saida. Meta: tabelas e colunas (sem views).
internal static class QuavonoFdb
{
    /// <summary>
    /// Main loads this file from the chosen engine folder before any import below is first called,
    /// so the imports bind to that already loaded copy.
    /// </summary>
    const string DLL = "fbclient.dll";
    /// <summary>
    /// Consulta compares these codes after clearing the low bit, which marks a nullable column: 449
    /// &amp; ~1 gives 448, SQL_VARYING.
    /// </summary>
    const short SQL_VARYING = 448, SQL_TEXT = 452, SQL_DOUBLE = 480, SQL_FLOAT = 482,
        SQL_LONG = 496, SQL_SHORT = 500, SQL_TIMESTAMP = 510, SQL_BLOB = 520,
        SQL_D_FLOAT = 530, SQL_TIME = 560, SQL_DATE = 570, SQL_INT64 = 580,
        SQL_INT128 = 32752, SQL_BOOLEAN = 32764;
    /// <summary>
    /// Byte sizes for the descriptor layout used by NovoDa and Var; DA_CAB also sizes the 24-byte
    /// TEB block, whose fields sit at offsets 0, 8 and 16, laid out for 8-byte pointers.
    /// </summary>
    const int VAR_TAM = 160, DA_CAB = 24;

    /// <summary>
    /// Falhou reads the first two entries; several methods clear the array after their work so that
    /// a leftover status doesn't make the next check report a failure.
    /// </summary>
    static readonly IntPtr[] st = new IntPtr[20];   // status_vector
    /// <summary>
    /// Both handles must be zero before an attach or a transaction start fills them, which is why
    /// Abrir and IniciarEscrita reset them.
    /// </summary>
    static uint db, tr;
    static readonly Encoding ansi = Encoding.GetEncoding(1252);
    /// <summary>
    /// Used both to encode SQL sent to the server and to decode text read back; Abrir switches it
    /// to UTF-8 after reconnecting.
    /// </summary>
    static Encoding texto = ansi;                    // charset da conexao: UTF-8 no banco UTF8

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryW(string caminho);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectoryW(string pasta);

    [DllImport(DLL)]
    static extern IntPtr isc_attach_database(IntPtr[] st, short tamNome, byte[] nome,
        ref uint db, short tamDpb, byte[] dpb);

    [DllImport(DLL)]
    static extern IntPtr isc_detach_database(IntPtr[] st, ref uint db);

    [DllImport(DLL)]
    static extern IntPtr isc_start_multiple(IntPtr[] st, ref uint tr, short qtd, IntPtr teb);

    [DllImport(DLL)]
    static extern IntPtr isc_commit_transaction(IntPtr[] st, ref uint tr);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_allocate_statement(IntPtr[] st, ref uint db, ref uint stmt);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_prepare(IntPtr[] st, ref uint tr, ref uint stmt,
        ushort tam, byte[] sql, ushort dialeto, IntPtr da);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_describe(IntPtr[] st, ref uint stmt, ushort versao, IntPtr da);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_execute(IntPtr[] st, ref uint tr, ref uint stmt,
        ushort versao, IntPtr da);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_fetch(IntPtr[] st, ref uint stmt, ushort versao, IntPtr da);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_free_statement(IntPtr[] st, ref uint stmt, ushort opcao);

    [DllImport(DLL)]
    static extern IntPtr isc_open_blob2(IntPtr[] st, ref uint db, ref uint tr,
        ref uint blob, IntPtr quad, ushort tamBpb, IntPtr bpb);

    [DllImport(DLL)]
    static extern IntPtr isc_get_segment(IntPtr[] st, ref uint blob, out ushort tam,
        ushort tamBuf, byte[] buf);

    [DllImport(DLL)]
    static extern IntPtr isc_close_blob(IntPtr[] st, ref uint blob);

    [DllImport(DLL)]
    static extern int fb_interpret(byte[] buf, uint tam, ref IntPtr vetor);

    [DllImport(DLL)]
    static extern IntPtr isc_dsql_execute_immediate(IntPtr[] st, ref uint db, ref uint tr,
        ushort tam, byte[] sql, ushort dialeto, IntPtr da);

    [DllImport(DLL)]
    static extern IntPtr isc_rollback_transaction(IntPtr[] st, ref uint tr);

    /// <summary>
    /// Holding every block here keeps descriptors and column buffers alive while the client library
    /// keeps writing into them on later calls such as fetch; Consulta frees its own blocks when it
    /// drops its statement.
    /// </summary>
    static readonly List<IntPtr> memoria = new List<IntPtr>();

    // Memoria nao gerenciada zerada; fica guardada na lista ate o fim do processo
    // (a de Consulta, ate a instrucao ser liberada).
    static IntPtr Alocar(int tam)
    {
        IntPtr p = Marshal.AllocHGlobal(tam);
        // Zeroing matters because NovoDa writes only two header fields; every other header field
        // and every unused SQLVAR slot must start at zero.
        for (int i = 0; i < tam; i++) Marshal.WriteByte(p, i, 0);
        memoria.Add(p);
        return p;
    }

    /// <summary>
    /// Turns the shared status vector into readable text: fb_interpret moves the pointer along the
    /// vector and writes one NUL-terminated message per call, and the messages are joined with " |
    /// ". When there is no message, the result is an empty string.
    /// </summary>
    static string Erro()
    {
        List<string> partes = new List<string>();
        // Pinned because the native call receives a raw address into the array and advances it;
        // the garbage collector must not move the array meanwhile.
        GCHandle h = GCHandle.Alloc(st, GCHandleType.Pinned);
        try
        {
            IntPtr vetor = h.AddrOfPinnedObject();
            byte[] buf = new byte[1024];
            while (fb_interpret(buf, 1024, ref vetor) > 0)
            {
                // With no NUL in the buffer, the whole 1024 bytes are taken as the message.
                int nul = Array.IndexOf(buf, (byte)0);
                partes.Add(ansi.GetString(buf, 0, nul < 0 ? buf.Length : nul));
            }
        }
        finally { h.Free(); }
        return string.Join(" | ", partes);
    }

    // status_vector[0] == 1 com o codigo != 0 em status_vector[1] e erro.
    static bool Falhou() { return st[0] == (IntPtr)1 && st[1] != IntPtr.Zero; }

    static void Ok(string acao)
    {
        // The status vector is left as it is; ErroJson clears it when the error is reported.
        if (Falhou()) throw new Exception(acao + ": " + Erro());
    }

    // Conexao de leitura (read_committed). Se o banco for UTF8, reconecta com
    // lc_ctype UTF8 e os textos passam a ser lidos em UTF-8.
    static void Abrir(string arquivo, bool fb4)
    {
        // The first connection is in WIN1252 only so that the catalog query below can read the
        // database charset.
        Conectar(arquivo, fb4, "WIN1252");
        string charset = "";
        try
        {
            List<string> nomes = new List<string>();
            List<string[]> linhas = new List<string[]>();
            // A limit of 1 is enough, since the catalog table holds a single row.
            Consulta("SELECT RDB$CHARACTER_SET_NAME FROM RDB$DATABASE", 1, nomes, linhas);
            // The value is trimmed because the catalog column is fixed-length and may come padded.
            if (linhas.Count > 0 && linhas[0][0] != null) charset = linhas[0][0].Trim().ToUpperInvariant();
        }
        catch (Exception) { }
        // Any other or unreadable charset keeps the WIN1252 connection.
        if (charset == "UTF8" || charset == "UNICODE_FSS")
        {
            // Commit and detach aren't checked; the attach in Conectar overwrites the status
            // vector and Ok checks that instead.
            isc_commit_transaction(st, ref tr);
            isc_detach_database(st, ref db);
            db = 0; tr = 0;
            Conectar(arquivo, fb4, "UTF8");
            // From here on, both the SQL bytes sent and the text read back use UTF-8.
            texto = new UTF8Encoding(false);
        }
    }

    static void Conectar(string arquivo, bool fb4, string charset)
    {
        // The parameter buffer starts with a version byte; each option is then a code byte, a
        // one-byte length and ASCII bytes, so every value must stay under 256 bytes.
        List<byte> dpb = new List<byte>();
        dpb.Add(1);
        Action<byte, string> opcao = delegate(byte cod, string txt)
        {
            byte[] b = Encoding.ASCII.GetBytes(txt);
            dpb.Add(cod); dpb.Add((byte)b.Length); dpb.AddRange(b);
        };
        opcao(28, "SYSDBA");
        opcao(29, "masterkey");
        opcao(48, charset);
        // Firebird 4 ou mais novo: tipos novos no modo legado; por DPB vale so
        // para esta conexao
        if (fb4) opcao(93, "DECFLOAT TO DOUBLE PRECISION; TIME ZONE TO LEGACY");

        byte[] nome = Encoding.Default.GetBytes(arquivo);
        // The attach fills db, which must be zero here.
        isc_attach_database(st, (short)nome.Length, nome, ref db, (short)dpb.Count, dpb.ToArray());
        Ok("Não foi possível abrir o banco");

        byte[] tpb = { 3, 8, 15, 17 };                   // isc_tpb_version3 read read_committed rec_version
        IntPtr ptrTpb = Alocar(tpb.Length);
        Marshal.Copy(tpb, 0, ptrTpb, tpb.Length);
        // The database handle is written as a 32-bit value into 8 zeroed bytes, and the TEB points
        // at it.
        IntPtr ptrHandle = Alocar(8);                    // handle do banco apontado pela teb
        Marshal.WriteInt32(ptrHandle, (int)db);
        // TEB: pointer to the handle at offset 0, TPB length at 8, TPB pointer at 16.
        IntPtr ptrTeb = Alocar(DA_CAB);
        Marshal.WriteIntPtr(ptrTeb, 0, ptrHandle);
        Marshal.WriteInt32(ptrTeb, 8, tpb.Length);
        Marshal.WriteIntPtr(ptrTeb, 16, ptrTpb);
        // One TEB entry, so the transaction covers only this database.
        isc_start_multiple(st, ref tr, 1, ptrTeb);
        Ok("Não foi possível iniciar a leitura");
    }

    // Transacao de leitura e escrita.
    static void IniciarEscrita()
    {
        byte[] tpb = { 3, 9, 2, 6 };                     // version3 write concurrency wait
        IntPtr ptrTpb = Alocar(tpb.Length);
        Marshal.Copy(tpb, 0, ptrTpb, tpb.Length);
        IntPtr ptrHandle = Alocar(8);
        Marshal.WriteInt32(ptrHandle, (int)db);
        IntPtr ptrTeb = Alocar(DA_CAB);
        Marshal.WriteIntPtr(ptrTeb, 0, ptrHandle);
        Marshal.WriteInt32(ptrTeb, 8, tpb.Length);
        Marshal.WriteIntPtr(ptrTeb, 16, ptrTpb);
        // Set to zero because the start call expects an empty handle to fill.
        tr = 0;
        isc_start_multiple(st, ref tr, 1, ptrTeb);
        Ok("Não foi possível iniciar a gravação");
    }

    // Cria um banco Firebird (UTF8, páginas de 8K) e executa nele, pela API de
    // cliente, os comandos SQL lidos da entrada padrao (um por linha).
    static void Criar(string arquivo)
    {
        // An existing file is never overwritten.
        if (File.Exists(arquivo)) throw new Exception("O arquivo já existe.");

        // With both handles zero, executing CREATE DATABASE attaches to the new file through db0,
        // which is then detached so the file can be reopened with the UTF8 parameters below.
        uint db0 = 0, tr0 = 0;
        // Single quotes in the path are doubled so the path stays inside the SQL literal; for
        // example, a'b.fdb becomes a''b.fdb.
        string create = "CREATE DATABASE '" + arquivo.Replace("'", "''") +
            "' USER 'SYSDBA' PASSWORD 'masterkey' PAGE_SIZE 8192 DEFAULT CHARACTER SET UTF8";
        byte[] csql = Encoding.Default.GetBytes(create);
        isc_dsql_execute_immediate(st, ref db0, ref tr0, (ushort)csql.Length, csql, 3, IntPtr.Zero);
        Ok("Não foi possível criar o arquivo");
        // The detach result isn't checked; the next attach overwrites the status vector.
        isc_detach_database(st, ref db0);

        // Reconecta em UTF8.
        List<byte> dpb = new List<byte>();
        // Same parameter layout as in Conectar, with a fixed UTF8 charset and no option for newer
        // engines; texto is not changed, since this method encodes with its own UTF-8 instance.
        dpb.Add(1);
        Action<byte, string> opcao = delegate(byte cod, string txt)
        {
            byte[] b = Encoding.ASCII.GetBytes(txt);
            dpb.Add(cod); dpb.Add((byte)b.Length); dpb.AddRange(b);
        };
        opcao(28, "SYSDBA");
        opcao(29, "masterkey");
        opcao(48, "UTF8");
        byte[] nome = Encoding.Default.GetBytes(arquivo);
        isc_attach_database(st, (short)nome.Length, nome, ref db, (short)dpb.Count, dpb.ToArray());
        Ok("Não foi possível abrir o arquivo criado");

        IniciarEscrita();

        // COMMIT no script aplica o que ja passou.
        UTF8Encoding utf8 = new UTF8Encoding(false);
        // Each line is one whole command, so a command cannot span several lines.
        StreamReader rin = new StreamReader(Console.OpenStandardInput(), utf8);
        string linha;
        int comandos = 0;
        int n = 0;
        while ((linha = rin.ReadLine()) != null)
        {
            n++;
            // Blank lines are skipped, but n has already advanced, so line numbers in error
            // messages match the input.
            if (linha.Trim() == "") continue;
            // The match is exact: "commit" or " COMMIT" are not caught here and go to the server
            // as ordinary commands.
            if (linha == "COMMIT")
            {
                isc_commit_transaction(st, ref tr);
                Ok("Erro ao gravar");
                IniciarEscrita();
                continue;
            }
            byte[] b = utf8.GetBytes(linha);
            // The length is passed as a ushort, and this limit keeps it below 65535.
            if (b.Length > 65000) throw new Exception("Linha " + n + ": comando grande demais.");
            isc_dsql_execute_immediate(st, ref db, ref tr, (ushort)b.Length, b, 3, IntPtr.Zero);
            // The error text is read before the rollback because the rollback overwrites the
            // status vector; only the work since the last COMMIT line is discarded.
            if (Falhou())
            {
                string e = Erro();
                isc_rollback_transaction(st, ref tr);
                throw new Exception("Linha " + n + ": " + e);
            }
            // Counts only executed commands, not blank or COMMIT lines.
            comandos++;
        }
        isc_commit_transaction(st, ref tr);
        Ok("Erro ao gravar");
        isc_detach_database(st, ref db);
        // The JSON has no trailing newline, like every other use of Saida.
        Saida("{\"ok\":true,\"comandos\":" + comandos + "}");
    }

    // Descritor de saida: cabecalho de 24 bytes e cada SQLVAR tem 160.
    static IntPtr NovoDa(int n)
    {
        // At least one slot is allocated, so a statement with no output columns still gets a valid
        // descriptor.
        IntPtr da = Alocar(DA_CAB + Math.Max(n, 1) * VAR_TAM);
        Marshal.WriteInt16(da, 0, 1);                    // version
        // sqln is the number of slots available; the client writes the real column count, sqld, at
        // offset 18, which Consulta reads.
        Marshal.WriteInt16(da, 16, (short)Math.Max(n, 1)); // sqln
        return da;
    }

    static IntPtr Var(IntPtr da, int i)
    {
        // For example, i = 2 gives 24 + 2 * 160 = 344 bytes past the start of the descriptor.
        return da + DA_CAB + i * VAR_TAM;
    }

    /// <summary>
    /// quad points at the column buffer holding the blob id; segments are read into a 32 KB buffer
    /// and the bytes are decoded with texto.
    /// </summary>
    static string Blob(IntPtr quad)
    {
        uint blob = 0;
        isc_open_blob2(st, ref db, ref tr, ref blob, quad, 0, IntPtr.Zero);
        Ok("Não foi possível ler um texto longo");
        MemoryStream ms = new MemoryStream();
        byte[] buf = new byte[32768];
        while (true)
        {
            ushort tam;
            // The status code is returned as a pointer-sized value and widened to compare it with
            // the codes below.
            long codigo = (long)isc_get_segment(st, ref blob, out tam, (ushort)buf.Length, buf);
            if (codigo != 0 && codigo != 335544366) break;   // segmento parcial segue lendo
            ms.Write(buf, 0, tam);
            // The check comes after each write, so up to 64 KB plus one 32 KB segment may be kept.
            if (ms.Length > 64 * 1024) break;            // texto longo e truncado
        }
        isc_close_blob(st, ref blob);
        // Cleared so that whatever status ended the loop isn't seen by the next Falhou check.
        Array.Clear(st, 0, st.Length);
        return texto.GetString(ms.ToArray());
    }

    /// <summary>
    /// Scaled integers become decimal text with the invariant culture: 12345 with scale -2 is
    /// divided by 10 twice, giving "123.45".
    /// </summary>
    static string Numero(long valor, short escala)
    {
        if (escala >= 0) return valor.ToString();
        decimal d = valor;
        for (int i = 0; i < -escala; i++) d /= 10;
        return d.ToString(CultureInfo.InvariantCulture);
    }

    // Executa uma consulta e devolve os nomes das colunas e as linhas como texto.
    // DATE e TIMESTAMP contam os dias a partir de 1858-11-17; o resultado e
    // limitado por maximo (0 ou menos: sem limite).
    static void Consulta(string sql, int maximo, List<string> nomes, List<string[]> linhas)
    {
        // Each call allocates its own statement handle and drops it at the end.
        uint stmt = 0;
        isc_dsql_allocate_statement(st, ref db, ref stmt);
        Ok("Erro interno");

        // Blocks allocated from here on belong to this statement and are released with it.
        int inicio = memoria.Count;
        try
        {
            // A one-slot descriptor is enough for the prepare, which fills it and reports the real
            // column count.
            IntPtr da = NovoDa(1);
            byte[] q = texto.GetBytes(sql);
            // Dialect 3 is tried first.
            isc_dsql_prepare(st, ref tr, ref stmt, (ushort)q.Length, q, 3, da);
            if (Falhou())
            {
                // falhou no dialeto 3: tenta no dialeto 1; o erro relatado e o do dialeto 3
                string primeiro = Erro();
                // Cleared so the retry in dialect 1 is judged only on its own status.
                Array.Clear(st, 0, st.Length);
                isc_dsql_prepare(st, ref tr, ref stmt, (ushort)q.Length, q, 1, da);
                if (Falhou()) throw new Exception("Consulta inválida: " + primeiro);
            }

            int n = Marshal.ReadInt16(da, 18);               // sqld
            // With zero or one column, the descriptor from the prepare already holds everything; with
            // more, a larger one is described again.
            if (n > 1)
            {
                da = NovoDa(n);
                isc_dsql_describe(st, ref stmt, 1, da);
                Ok("Erro interno (describe)");
            }
            short[] tipos = new short[n], escalas = new short[n], subtipos = new short[n], tams = new short[n];
            IntPtr[] dado = new IntPtr[n], nulo = new IntPtr[n];
            for (int i = 0; i < n; i++)
            {
                IntPtr v = Var(da, i);
                tipos[i] = Marshal.ReadInt16(v, 0);
                escalas[i] = Marshal.ReadInt16(v, 2);
                subtipos[i] = Marshal.ReadInt16(v, 4);
                tams[i] = Marshal.ReadInt16(v, 6);
                // Clears the nullable bit so the type can be compared with the constants.
                int t = tipos[i] & ~1;
                // Size is the declared length, plus 2 for the VARYING length prefix, at least 8, plus
                // 8 spare: a 10-byte VARCHAR gets 10 + 2 + 8 = 20 bytes.
                dado[i] = Alocar(Math.Max(tams[i] + (t == SQL_VARYING ? 2 : 0), 8) + 8);  // + folga
                nulo[i] = Alocar(8);
                // Each SQLVAR gets its data pointer at offset 8 and its null indicator pointer at 16;
                // every fetch writes the row into these buffers.
                Marshal.WriteIntPtr(v, 8, dado[i]);
                Marshal.WriteIntPtr(v, 16, nulo[i]);

                // The column name's length is at offset 126 and its bytes start at 128; at most 32
                // bytes are read.
                short nlen = Marshal.ReadInt16(v, 126);
                byte[] nb = new byte[Math.Max(0, Math.Min((int)nlen, 32))];
                for (int k = 0; k < nb.Length; k++) nb[k] = Marshal.ReadByte(v, 128 + k);
                nomes.Add(texto.GetString(nb).Trim());
            }

            isc_dsql_execute(st, ref tr, ref stmt, 1, IntPtr.Zero);
            Ok("Erro ao consultar");

            // A limit of 0 or less reads every row; Abrir passes 1.
            while (maximo <= 0 || linhas.Count < maximo)
            {
                // 100 means no more rows; any other failure is thrown by Ok.
                long f = (long)isc_dsql_fetch(st, ref stmt, 1, da);
                if (f == 100) break;
                Ok("Erro ao ler");

                string[] linha = new string[n];
                for (int i = 0; i < n; i++)
                {
                    // The indicator is read only for nullable columns; -1 means NULL.
                    if ((tipos[i] & 1) == 1 && Marshal.ReadInt16(nulo[i]) == -1)
                    {
                        linha[i] = null; continue;
                    }
                    int t = tipos[i] & ~1;
                    IntPtr d = dado[i];
                    switch (t)
                    {
                        case SQL_LONG: linha[i] = Numero(Marshal.ReadInt32(d), escalas[i]); break;
                        case SQL_SHORT: linha[i] = Numero(Marshal.ReadInt16(d), escalas[i]); break;
                        case SQL_INT64: linha[i] = Numero(Marshal.ReadInt64(d), escalas[i]); break;
                        // "R" gives a string that parses back to the same double.
                        case SQL_DOUBLE: case SQL_D_FLOAT: linha[i] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d)).ToString("R", CultureInfo.InvariantCulture); break;
                        case SQL_FLOAT:
                            byte[] f4 = new byte[4];
                            Marshal.Copy(d, f4, 0, 4);
                            // Widened to double only for formatting; "G7" keeps the precision of a
                            // single.
                            linha[i] = ((double)BitConverter.ToSingle(f4, 0)).ToString("G7", CultureInfo.InvariantCulture);
                            break;
                        case SQL_DATE: linha[i] = new DateTime(1858, 11, 17).AddDays(Marshal.ReadInt32(d)).ToString("yyyy-MM-dd"); break;
                        // Each unit becomes 1000 ticks of 100 ns, one ten-thousandth of a second:
                        // 360000000 gives 10:00:00. Fractions of a second are dropped by the format.
                        case SQL_TIME: linha[i] = new DateTime(1858, 11, 17).AddTicks((uint)Marshal.ReadInt32(d) * 1000L).ToString("HH:mm:ss"); break;
                        case SQL_TIMESTAMP:
                            // Day count in the first 4 bytes, time of day in the next 4, in the same
                            // units as TIME.
                            DateTime dd = new DateTime(1858, 11, 17).AddDays(Marshal.ReadInt32(d)).AddTicks((uint)Marshal.ReadInt32(d + 4) * 1000L);
                            linha[i] = dd.ToString("yyyy-MM-dd HH:mm:ss"); break;
                        case SQL_TEXT:
                            byte[] tb = new byte[tams[i]];
                            Marshal.Copy(d, tb, 0, tb.Length);
                            // CHAR values arrive padded to the declared byte length, so trailing
                            // spaces and NULs are removed.
                            linha[i] = texto.GetString(tb).TrimEnd(' ', '\0'); break;
                        case SQL_VARYING:
                            // os dois primeiros bytes trazem o tamanho do texto
                            int vl = (ushort)Marshal.ReadInt16(d);
                            byte[] vb = new byte[vl];
                            Marshal.Copy(d + 2, vb, 0, vl);
                            linha[i] = texto.GetString(vb); break;
                        // Only subtype 1 blobs are read as text; other blobs come back as null.
                        case SQL_BLOB: linha[i] = subtipos[i] == 1 ? Blob(d) : null; break;
                        case SQL_BOOLEAN: linha[i] = Marshal.ReadByte(d) != 0 ? "TRUE" : "FALSE"; break;
                        case SQL_INT128:
                            // inteiro de 16 bytes; com escala negativa vira decimal
                            byte[] b16 = new byte[16];
                            Marshal.Copy(d, b16, 0, 16);
                            // BigInteger reads the 16 bytes as a little-endian two's complement value.
                            BigInteger inteiro = new BigInteger(b16);
                            // 12345 with scale -2 gives 123.45; a value beyond the decimal range
                            // throws, and the caller reports that as an error.
                            linha[i] = escalas[i] < 0
                                ? ((decimal)inteiro / (decimal)BigInteger.Pow(10, -escalas[i])).ToString(CultureInfo.InvariantCulture)
                                : inteiro.ToString();
                            break;
                        // Unlisted types are returned as null rather than failing the query.
                        default: linha[i] = null; break;
                    }
                }
                linhas.Add(linha);
            }
        }
        finally
        {
            // Drops the statement, on success or failure, so the handle isn't left open across
            // requests in server mode; its descriptor and column buffers are freed with it.
            isc_dsql_free_statement(st, ref stmt, 2);        // DSQL_drop
            Array.Clear(st, 0, st.Length);                   // status_vector limpo para a proxima chamada
            for (int i = inicio; i < memoria.Count; i++) Marshal.FreeHGlobal(memoria[i]);
            memoria.RemoveRange(inicio, memoria.Count - inicio);
        }
    }

    /// <summary>
    /// Maps catalog type codes and scale to the category names in the meta JSON; integer codes with
    /// a negative scale count as "numero", and unknown codes give "outro".
    /// </summary>
    static string Tipo(int t, int escala)
    {
        switch (t)
        {
            case 7: case 8: case 16: return escala < 0 ? "numero" : "inteiro";
            case 10: case 11: case 27: return "numero";
            case 14: case 37: case 40: return "texto";
            case 12: case 13: case 35: case 28: case 29: return "data";
            case 23: return "logico";
            case 24: case 25: return "numero";
            case 26: return escala < 0 ? "numero" : "inteiro";
            case 261: return "blob";
            default: return "outro";
        }
    }

    // Tabelas (sem views) e colunas de usuario, por tabela e posicao da coluna (RDB$FIELD_POSITION).
    static string MetaJson()
    {
        // The ORDER BY keeps each table's rows together, and the grouping below depends on that.
        List<string> nomes = new List<string>();
        List<string[]> linhas = new List<string[]>();
        Consulta("SELECT TRIM(RF.RDB$RELATION_NAME), TRIM(RF.RDB$FIELD_NAME), " +
            "F.RDB$FIELD_TYPE, F.RDB$FIELD_SCALE " +
            "FROM RDB$RELATION_FIELDS RF JOIN RDB$RELATIONS R ON R.RDB$RELATION_NAME = RF.RDB$RELATION_NAME " +
            "JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE " +
            "WHERE COALESCE(R.RDB$SYSTEM_FLAG, 0) = 0 AND R.RDB$VIEW_BLR IS NULL " +
            "ORDER BY RF.RDB$RELATION_NAME, RF.RDB$FIELD_POSITION", 0, nomes, linhas);

        // Output looks like
        // {"ok":true,"tabelas":[{"nome":"T","colunas":[{"nome":"C","tipo":"inteiro"}]}]}.
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"tabelas\":[");
        string atual = null;
        bool primeiraColuna = true;
        foreach (string[] l in linhas)
        {
            // A new table name closes the previous group and opens another; the names are already
            // trimmed in the SQL.
            if (l[0] != atual)
            {
                if (atual != null) sb.Append("]},");
                atual = l[0];
                sb.Append("{\"nome\":"); Json(sb, atual); sb.Append(",\"colunas\":[");
                primeiraColuna = true;
            }
            if (!primeiraColuna) sb.Append(',');
            primeiraColuna = false;
            sb.Append("{\"nome\":"); Json(sb, l[1]);
            // A missing type or scale is read as 0, so Tipo returns "outro" for such a column.
            sb.Append(",\"tipo\":"); Json(sb, Tipo(int.Parse(l[2] ?? "0"), int.Parse(l[3] ?? "0")));
            sb.Append('}');
        }
        // With no rows, the result is {"ok":true,"tabelas":[]}.
        if (atual != null) sb.Append("]}");
        sb.Append("]}");
        return sb.ToString();
    }

    static string SqlJson(string sql, int maximo)
    {
        List<string> nomes = new List<string>();
        List<string[]> linhas = new List<string[]>();
        Consulta(sql, maximo, nomes, linhas);

        // Every value goes out as a JSON string or null, so numbers and dates arrive as text in
        // the format Consulta gave them.
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"colunas\":[");
        for (int i = 0; i < nomes.Count; i++) { if (i > 0) sb.Append(','); Json(sb, nomes[i]); }
        sb.Append("],\"linhas\":[");
        for (int li = 0; li < linhas.Count; li++)
        {
            if (li > 0) sb.Append(',');
            sb.Append('[');
            for (int c = 0; c < linhas[li].Length; c++) { if (c > 0) sb.Append(','); Json(sb, linhas[li][c]); }
            sb.Append(']');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    // Modo servidor: sobe uma vez e atende pedido por pedido pela entrada padrao.
    //   pedido:   "META" ou "<maximo>\t<sql>"   (sql sem quebra de linha)
    //   resposta: <json em uma linha> <LF>
    static string ErroJson(Exception ex)
    {
        // Clears the status left by a failed step so the next server request starts clean.
        Array.Clear(st, 0, st.Length);
        StringBuilder sb = new StringBuilder("{\"ok\":false,\"erro\":");
        Json(sb, ex.Message);
        sb.Append('}');
        return sb.ToString();
    }

    static void Servidor()
    {
        StreamReader rin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        Stream saida = Console.OpenStandardOutput();
        UTF8Encoding utf8 = new UTF8Encoding(false);
        Action<string> resp = delegate(string json)
        {
            // Each reply is one line, since Json escapes every newline inside values.
            byte[] b = utf8.GetBytes(json + "\n");
            saida.Write(b, 0, b.Length);
            // Flushed per reply so the caller gets each answer before sending the next request.
            saida.Flush();
        };
        // The ready line lets the caller know the connection is open before it sends a request.
        resp("{\"ok\":true,\"pronto\":true}");
        string pedido;
        while ((pedido = rin.ReadLine()) != null)
        {
            // Blank lines get no reply.
            if (pedido.Trim() == "") continue;
            try
            {
                if (pedido.Trim() == "META") { resp(MetaJson()); continue; }
                int tab = pedido.IndexOf('\t');
                if (tab < 0) throw new Exception("pedido inválido");
                // "50\tSELECT ..." returns at most 50 rows; a non-numeric limit throws and comes
                // back as an error reply. All requests share the read transaction opened by Abrir.
                resp(SqlJson(pedido.Substring(tab + 1), int.Parse(pedido.Substring(0, tab))));
            }
            catch (Exception ex) { resp(ErroJson(ex)); }
        }
    }

    static int Main(string[] args)
    {
        try
        {
            // With exactly two arguments, the last one is the file name, which then falls back to
            // the default engine below.
            if (args.Length < 2) throw new Exception("uso: quavono-fdb meta|sql|servidor|criar <arquivo> [maximo] [motor]");

            string motor = args[args.Length - 1];
            // Any unknown value selects fb25; for "sql a.fdb 100", the engine argument is "100",
            // so fb25 is used.
            if (motor != "fb25" && motor != "fb3" && motor != "fb5") motor = "fb25";
            string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, motor);
            // pasta de trava e de temporarios do Firebird, dentro do %TEMP%
            string lock_ = Path.Combine(Path.GetTempPath(), "quavono-fdb");
            Directory.CreateDirectory(lock_);
            // Set before the library is loaded, so the client finds its engine folder and puts its
            // lock and temporary files in the shared temp folder.
            Environment.SetEnvironmentVariable("FIREBIRD", pasta);
            Environment.SetEnvironmentVariable("FIREBIRD_LOCK", lock_);
            Environment.SetEnvironmentVariable("FIREBIRD_TMP", lock_);
            SetDllDirectoryW(pasta);     // as dlls que acompanham o fbclient carregam da mesma pasta
            if (LoadLibraryW(Path.Combine(pasta, DLL)) == IntPtr.Zero)
                throw new Exception("Componente do Firebird não encontrado (" + motor + "). Reinstale o QUAVONO PDV.");

            if (args[0] == "criar")
            {
                // Creation returns here without calling Abrir; Criar detaches on its own.
                Criar(Path.GetFullPath(args[1]));
                return 0;
            }

            // fb5: conexao com as opcoes de compatibilidade do Firebird 4 ou mais novo
            Abrir(Path.GetFullPath(args[1]), motor == "fb5");

            string sql;
            if (args[0] == "servidor")
            {
                Servidor();
            }
            else if (args[0] == "meta")
            {
                Saida(MetaJson());
            }
            else if (args[0] == "sql")
            {
                using (StreamReader rin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
                    sql = rin.ReadToEnd();
                int maximo;
                // The limit comes from the third argument only if it parses: with "sql a.fdb fb3",
                // "fb3" is not a number, so every row is returned.
                Saida(SqlJson(sql, args.Length > 2 && int.TryParse(args[2], out maximo) ? maximo : 0));
            }
            else throw new Exception("comando desconhecido");

            // Server mode also ends here once standard input closes; these results aren't checked.
            isc_commit_transaction(st, ref tr);
            isc_detach_database(st, ref db);
            return 0;
        }
        catch (Exception ex)
        {
            // Errors go to standard output as JSON, and exit code 1 tells the caller that it
            // failed.
            Saida(ErroJson(ex));
            return 1;
        }
    }

    static void Json(StringBuilder sb, string s)
    {
        // A null C# string becomes JSON null, not an empty string.
        if (s == null) { sb.Append("null"); return; }
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    static void Saida(string json)
    {
        Stream s = Console.OpenStandardOutput();
        // Written as UTF-8 with no byte-order mark and no trailing newline.
        byte[] b = new UTF8Encoding(false).GetBytes(json);
        s.Write(b, 0, b.Length);
        s.Flush();
    }
}
