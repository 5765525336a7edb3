/*
 * Runs the built backend executable end to end under mono, writing SQL or requests to its standard
 * input and comparing the exact JSON text on standard output and the exit code. Each test instance
 * gets its own temporary folder, which Dispose deletes recursively. Banco builds a database there
 * through the "criar" command before other commands read it. Rodar requires exit code 0, while
 * Falha requires 1 and an error object whose message starts with a given prefix. The server test
 * keeps one process open and trades one line per request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Roda o Backend.exe como os chamadores: argumentos, entrada padrao, um JSON na saida e o codigo.
public class BackendTests : IDisposable
{
    static readonly string exe = AcharExe();
    readonly string pasta = Directory.CreateTempSubdirectory("backend-testes").FullName;

    public void Dispose() { Directory.Delete(pasta, true); }

    static string AcharExe()
    {
        // Climbs from the test output folder to the first ancestor holding Backend.slnx, then
        // points at the Debug net48 build below src.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Backend.slnx"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "src", "bin", "Debug", "net48", "Backend.exe");
    }

    static Process Iniciar(string programa, params string[] args)
    {
        // The executable path goes first, so mono runs it with the remaining arguments, each added
        // as a separate argument.
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(programa);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        // UTF-8 without a byte order mark on both pipes keeps accented text intact and lets output
        // begin directly with '{' for the exact string checks.
        psi.StandardInputEncoding = new UTF8Encoding(false);
        psi.StandardOutputEncoding = new UTF8Encoding(false);
        return Process.Start(psi);
    }

    static string Rodar(string entrada, out int codigo, string programa, params string[] args)
    {
        using (Process p = Iniciar(programa, args))
        {
            p.StandardInput.Write(entrada);
            // Closing stdin signals end of input, and stdout is read to the end before WaitForExit
            // so a full output pipe cannot stall both processes.
            p.StandardInput.Close();
            string saida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            codigo = p.ExitCode;
            return saida;
        }
    }

    static string Rodar(string entrada, params string[] args)
    {
        int codigo;
        string saida = Rodar(entrada, out codigo, exe, args);
        Assert.Equal(0, codigo);
        return saida;
    }

    static void Falha(string inicio, string entrada, string programa, params string[] args)
    {
        int codigo;
        string saida = Rodar(entrada, out codigo, programa, args);
        // The prefix includes the opening of the JSON, so the error object must be the first thing
        // printed.
        Assert.StartsWith("{\"ok\":false,\"erro\":\"" + inicio, saida);
        Assert.Equal(1, codigo);
    }

    string Banco(string script)
    {
        // The name is fixed, so a second call in the same test would hit the existing-file error.
        string arquivo = Path.Combine(pasta, "teste.fdb");
        Assert.StartsWith("{\"ok\":true,", Rodar(script, "criar", arquivo, "fb3"));
        return arquivo;
    }

    [Fact]
    public void Criar_conta_so_comandos_executados_e_grava()
    {
        string arquivo = Path.Combine(pasta, "novo.fdb");
        string saida = Rodar("CREATE TABLE T (ID INTEGER)\nCOMMIT\n\nINSERT INTO T VALUES (1)\nINSERT INTO T VALUES (2)\n",
            "criar", arquivo, "fb3");
        // Five input lines give 3: the CREATE and two INSERTs count, while COMMIT and the blank
        // line do not.
        Assert.Equal("{\"ok\":true,\"comandos\":3}", saida);
        Assert.Equal("{\"ok\":true,\"colunas\":[\"ID\"],\"linhas\":[[\"1\"],[\"2\"]]}",
            Rodar("SELECT ID FROM T ORDER BY ID", "sql", arquivo, "fb3"));
    }

    [Fact]
    public void Sql_devolve_tipos_como_texto_e_respeita_maximo()
    {
        string arquivo = Banco(
            "CREATE TABLE P (I INTEGER, N NUMERIC(10,2), V VARCHAR(20), D DATE, H TIME, TS TIMESTAMP, " +
            "B BOOLEAN, BL BLOB SUB_TYPE 1, DP DOUBLE PRECISION, Z INTEGER)\nCOMMIT\n" +
            "INSERT INTO P VALUES (7, 12.5, 'Ação', '2026-01-02', '10:00:00', '2026-01-02 10:30:15', " +
            "TRUE, 'texto ção', 1.25, NULL)\n" +
            "INSERT INTO P (I) VALUES (8)\n");
        Assert.Equal("{\"ok\":true,\"colunas\":[\"I\",\"N\",\"V\",\"D\",\"H\",\"TS\",\"B\",\"BL\",\"DP\",\"Z\"],\"linhas\":" +
            "[[\"7\",\"12.5\",\"Ação\",\"2026-01-02\",\"10:00:00\",\"2026-01-02 10:30:15\",\"TRUE\",\"texto ção\",\"1.25\",null]]}",
            Rodar("SELECT * FROM P ORDER BY I", "sql", arquivo, "1", "fb5"));
    }

    [Fact]
    public void Meta_lista_tabelas_e_colunas_sem_views()
    {
        string arquivo = Banco(
            "CREATE TABLE B (X SMALLINT, Y NUMERIC(9,3), Z CHAR(3), W TIMESTAMP, L BOOLEAN, M BLOB SUB_TYPE 1)\n" +
            "CREATE TABLE A (ID INTEGER)\nCREATE VIEW VA AS SELECT ID FROM A\n");
        // A is listed before B although B was created first, and the view VA does not appear.
        Assert.Equal("{\"ok\":true,\"tabelas\":[{\"nome\":\"A\",\"colunas\":[{\"nome\":\"ID\",\"tipo\":\"inteiro\"}]}," +
            "{\"nome\":\"B\",\"colunas\":[{\"nome\":\"X\",\"tipo\":\"inteiro\"},{\"nome\":\"Y\",\"tipo\":\"numero\"}," +
            "{\"nome\":\"Z\",\"tipo\":\"texto\"},{\"nome\":\"W\",\"tipo\":\"data\"},{\"nome\":\"L\",\"tipo\":\"logico\"}," +
            "{\"nome\":\"M\",\"tipo\":\"blob\"}]}]}",
            Rodar("", "meta", arquivo, "fb3"));
    }

    [Fact]
    public void Servidor_responde_uma_linha_por_pedido_e_segue_depois_de_erro()
    {
        string arquivo = Banco("CREATE TABLE T (ID INTEGER)\nCOMMIT\nINSERT INTO T VALUES (1)\nINSERT INTO T VALUES (2)\nINSERT INTO T VALUES (3)\n");
        using (Process p = Iniciar(exe, "servidor", arquivo))
        {
            Func<string, string> pedir = delegate(string pedido)
            {
                p.StandardInput.Write(pedido + "\n");
                // Flushing sends the request at once, since the server answers only after reading
                // a full line.
                p.StandardInput.Flush();
                return p.StandardOutput.ReadLine();
            };
            // The server announces readiness before reading any request.
            Assert.Equal("{\"ok\":true,\"pronto\":true}", p.StandardOutput.ReadLine());
            Assert.Equal("{\"ok\":true,\"tabelas\":[{\"nome\":\"T\",\"colunas\":[{\"nome\":\"ID\",\"tipo\":\"inteiro\"}]}]}", pedir("META"));
            // A line without a leading limit and tab is rejected, yet the process keeps serving.
            Assert.Equal("{\"ok\":false,\"erro\":\"pedido inválido\"}", pedir("SELECT 1 FROM RDB$DATABASE"));
            // "2" is the row limit: three rows are stored, two come back.
            Assert.Equal("{\"ok\":true,\"colunas\":[\"ID\"],\"linhas\":[[\"1\"],[\"2\"]]}", pedir("2\tSELECT ID FROM T ORDER BY ID"));
            p.StandardInput.Close();
            // Once stdin is closed the server ends its output, so ReadLine returns null.
            Assert.Null(p.StandardOutput.ReadLine());
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    [Fact]
    public void Argumentos_errados()
    {
        Falha("uso: quavono-fdb", "", exe, "meta");
        // Banco("") gives a valid empty database, so the only fault left is the unknown command,
        // and the closing quote and brace pin the whole message.
        Falha("comando desconhecido\"}", "", exe, "apagar", Banco(""), "fb3");
    }

    [Fact]
    public void Criar_falha_em_arquivo_existente_e_desfaz_ate_o_ultimo_commit()
    {
        string arquivo = Path.Combine(pasta, "erro.fdb");
        Falha("Linha 4: ", "CREATE TABLE T (ID INTEGER)\nCOMMIT\nINSERT INTO T VALUES (1)\nINSERT INTO T VALUES (\n",
            exe, "criar", arquivo, "fb3");
        Assert.Equal("{\"ok\":true,\"colunas\":[\"ID\"],\"linhas\":[]}", Rodar("SELECT ID FROM T", "sql", arquivo, "fb3"));
        Falha("O arquivo já existe.\"}", "", exe, "criar", arquivo, "fb3");
    }

    [Fact]
    public void Sql_com_consulta_invalida()
    {
        Falha("Consulta inválida: ", "SELEC 1 FROM RDB$DATABASE", exe, "sql", Banco(""), "fb3");
    }

    [Fact]
    public void Sem_pastas_de_motor()
    {
        string origem = Path.GetDirectoryName(exe);
        foreach (string nome in new string[] { "Backend.exe", "Backend.exe.config", "libkernel32.so" })
            File.Copy(Path.Combine(origem, nome), Path.Combine(pasta, nome));
        Falha("Componente do Firebird não encontrado (fb25).", "", Path.Combine(pasta, "Backend.exe"), "meta", "x.fdb");
    }
}
