@echo off
rem Instala no repositorio raiz da maquina cada certificado da cadeia da SEFAZ desta pasta
for %%f in (*.cer *.crt) do certutil -addstore -f Root "%%f"
