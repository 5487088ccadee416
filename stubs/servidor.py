#!/usr/bin/env python3
# Stand-in for the game's update server: serves a folder on 127.0.0.1 and answers /manifesto.json
# with its files, SHA-256 and sizes, read once at the start as a published manifest is.
import argparse, hashlib, http.server, json, os, time, urllib.parse

p = argparse.ArgumentParser()
p.add_argument("pasta")
p.add_argument("porta", type=int)
p.add_argument("--base-nova", default="")
p.add_argument("--launcher")
p.add_argument("--launcher-versao", default="")
p.add_argument("--atraso", type=float, default=0)  # seconds of pause every 64 KiB sent
a = p.parse_args()


def descrever(arquivo, caminho):
    dados = open(arquivo, "rb").read()
    return {caminho + "Hash": hashlib.sha256(dados).hexdigest(), caminho + "Tamanho": len(dados)}


manifesto = {"Versao": "1", "BaseUrlNova": a.base_nova, "Arquivos": [
    dict(descrever(os.path.join(d, n), ""), Caminho=os.path.relpath(os.path.join(d, n), a.pasta).replace(os.sep, "/"))
    for d, _, nomes in os.walk(a.pasta) for n in nomes]}
if a.launcher:
    manifesto.update(descrever(a.launcher, "Launcher"), LauncherVersao=a.launcher_versao,
                     LauncherUrl="launcher/" + os.path.basename(a.launcher))


class Servidor(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        caminho = urllib.parse.unquote(self.path)[1:]
        arquivo = a.launcher if caminho == manifesto.get("LauncherUrl") else os.path.join(a.pasta, caminho)
        if caminho == "manifesto.json":
            dados = json.dumps(manifesto).encode()
        elif os.path.isfile(arquivo):
            dados = open(arquivo, "rb").read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        for i in range(0, len(dados), 65536):
            time.sleep(a.atraso)
            self.wfile.write(dados[i:i + 65536])


http.server.ThreadingHTTPServer(("127.0.0.1", a.porta), Servidor).serve_forever()
