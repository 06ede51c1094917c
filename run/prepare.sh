#!/usr/bin/env bash
# Prepares, in run/, what the start needs on this machine: the database dorsario.db (schema.sql and
# sample.sql loaded through the SQL Server stand-in, the configuration keys RWDCFG of this machine),
# the folders of the service's file system, and the loopback SMTP sink (stubs/Smtp) on
# 127.0.0.1:2525 (another port: SMTP_PORT=<port> run/prepare.sh), left running, that stores each
# mail it receives in run/mail/.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/DORSARIONetService01.csproj -nologo -v q
EXE=src/bin/Debug/net48/DORSARIONetService01.exe R="$PWD/run" DB="Data Source=$PWD/run/dorsario.db" PORT=${SMTP_PORT:-2525}
rm -rf run/dorsario.db run/Log run/RTXTempFiles run/Sospensione run/mail run/*.log run/*_msgElab run/*_recordScartati run/*.spy
mkdir -p run/Log run/RTXTempFiles
csharp -r:System.Data -r:$EXE <<CS
try {
    var cn = SqlServerStandIn.SqlServerStandInFactory.Instance.CreateConnection();
    cn.ConnectionString = "$DB";
    cn.Open();
    foreach (var file in new[] { "schema.sql", "sample.sql" })
        foreach (var batch in System.Text.RegularExpressions.Regex.Split(System.IO.File.ReadAllText("src/Database/" + file), @"^GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline)) {
            var cmd = cn.CreateCommand(); cmd.CommandText = batch; cmd.ExecuteNonQuery();
        }
    foreach (var key in ("WEBDBSTRING=$DB|VARIAZIONIDBSTRING=$DB|CLIENTEDBSTRING=$DB|CONSUNTIVIDBSTRING=$DB|DOMDBSTRING=$DB|RICANADBSTRING=$DB"
        + "|INSTALLAZIONE=1|FSSERVICESPATH=$R/|FSWEBPATH=$R/|RTX_PATH=$R|REPORTING_PROP=|LOG_ERROR_LEVEL=1|LOG_WARN_LEVEL=1|LOG_INFO_LEVEL=1"
        + "|LOG_SQL_PATH=$R/sql.log|LOG_ERROR_PATH=$R/error.log|SMTP_HOST_SERVER=127.0.0.1:$PORT|SMTP_CREDENTIAL=variazioni;variazioni|MAIL_FROM=variazioni@localhost").Split('|')) {
        var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO RWDCFG (CHIAVE, VALORE) VALUES (@K, @V)";
        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@K", key.Substring(0, key.IndexOf('='))));
        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@V", key.Substring(key.IndexOf('=') + 1)));
        cmd.ExecuteNonQuery();
    }
    cn.Close();
} catch (Exception e) { Console.Error.WriteLine(e); Environment.Exit(1); }
CS
[ -f run/smtp.pid ] && kill "$(cat run/smtp.pid)" 2>/dev/null && sleep 1 || true
nohup csharp -r:$EXE -e "new SmtpStandIn.SmtpSink(\"127.0.0.1\", $PORT, \"run/mail\").Wait();" >run/smtp.log 2>&1 &
echo $! > run/smtp.pid
sleep 2
kill -0 "$(cat run/smtp.pid)" 2>/dev/null || { cat run/smtp.log; echo "The SMTP sink did not start on port $PORT"; exit 1; }
echo "Prepared run/dorsario.db; SMTP sink on 127.0.0.1:$PORT (pid $(cat run/smtp.pid), stop it with: kill \$(cat run/smtp.pid))"
