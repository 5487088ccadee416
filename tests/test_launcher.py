# The built launcher run as a user runs it, on Xvfb, against the stand-in server on 127.0.0.1.
import os, shutil, socket, subprocess, sys, time
from pathlib import Path as P
import pytest

RAIZ = P(__file__).resolve().parents[1]
EXE = RAIZ / "src/bin/Debug/net48/ATC_Launcher.exe"
AMOSTRA = RAIZ / "stubs/amostra"
JOGO = P("ATC/jogo")
MAPA = (AMOSTRA / "dados/mapa.txt").read_bytes()


def porta_livre():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


@pytest.fixture
def servidor(tmp_path, monkeypatch):
    monkeypatch.chdir(tmp_path)
    processos = []

    def iniciar(pasta=AMOSTRA, *opcoes):
        porta = porta_livre()
        processos.append(subprocess.Popen([sys.executable, RAIZ / "stubs/servidor.py", pasta, str(porta), *opcoes]))
        esperar(lambda: socket.socket().connect_ex(("127.0.0.1", porta)) == 0)
        return "http://127.0.0.1:%d/" % porta
    yield iniciar
    for p in processos:
        p.kill()


def esperar(condicao):
    for _ in range(150):
        if condicao():
            return
        time.sleep(0.2)
    assert False


def abrir(*args, exe=EXE):
    return subprocess.Popen(["mono", exe, *args], env=dict(os.environ, HOME=os.path.abspath("home")))


def rodar(*args, **kw):
    return abrir(*args, **kw).wait(60)


def log(pasta="ATC"):
    return P(pasta, "launcher.log").read_text() if P(pasta, "launcher.log").exists() else ""


def abriu(jogo=JOGO):
    time.sleep(2)
    return (jogo / "aberto.txt").exists()


def clicar_no_botao():
    time.sleep(1)
    subprocess.run("xdotool search --sync --name 'Artemis Online' mousemove --window %1 360 89 click 1", shell=True)


def test_instala_abre_o_jogo_e_faz_o_atalho(servidor, tmp_path):
    assert rodar("--base", servidor()) == 0
    jogo = tmp_path / "home/.local/share" / JOGO
    assert (jogo / "dados/mapa.txt").read_bytes() == MAPA
    assert abriu(jogo) and (jogo / "aberto.txt").read_text().split("\n")[1] == str(jogo)
    assert not (jogo / "../baixando").exists()
    assert "URL=file://" + str(EXE) in P("home/Desktop/Artemis Online.url").read_text()


def test_so_baixa_o_que_mudou_e_nao_abre(servidor):
    pasta = P(shutil.copytree(AMOSTRA, "s"))
    (pasta / "dados/outro.txt").write_text("outro")
    assert rodar("--raiz", ".", "--base", servidor(pasta), "--nao-abrir") == 0
    assert not abriu()
    (pasta / "dados/mapa.txt").write_text("mapa novo")
    (JOGO / "dados/outro.txt").write_text("OUTRO")
    (JOGO / "solto.txt").write_text("fora do manifesto")
    assert rodar("--raiz", ".", "--base", servidor(pasta), "--nao-abrir") == 0
    assert sorted(l.split(": ")[1] for l in log().splitlines() if "Atualizado" in l) == ["dados/mapa.txt", "dados/outro.txt"]
    assert (JOGO / "dados/mapa.txt").read_text() == "mapa novo" and (JOGO / "solto.txt").exists()
    assert not P("home/Desktop").exists()


def test_erros_servidor_fora_e_arquivo_que_nao_confere(servidor):
    # --raiz: the error stays on screen until Fechar.
    launcher = abrir("--raiz", ".", "--base", "http://127.0.0.1:%d/" % porta_livre())
    esperar(lambda: "Erro: " in log())
    clicar_no_botao()
    assert launcher.wait(30) == 1
    # --dir: it closes by itself; the bad file never reaches the game.
    pasta = P(shutil.copytree(AMOSTRA, "s"))
    assert rodar("--dir", "i", "--base", servidor(pasta), "--nao-abrir") == 0
    (pasta / "dados/mapa.txt").write_text("mapa novo")
    url = servidor(pasta)
    (pasta / "dados/mapa.txt").write_text("mudou depois do manifesto")
    assert rodar("--dir", "i", "--base", url) == 1 and not abriu(P("i/jogo"))
    assert P("i/jogo/dados/mapa.txt").read_bytes() == MAPA
    assert "nao confere com o manifesto: " + url + "dados/mapa.txt" in log("i")


def test_cancelar_durante_o_download(servidor):
    pasta = P(shutil.copytree(AMOSTRA, "s"))
    (pasta / "grande.bin").write_bytes(os.urandom(3000000))
    launcher = abrir("--dir", "i", "--base", servidor(pasta, "--atraso", "0.2"))
    esperar(lambda: "Baixando" in log("i"))
    clicar_no_botao()
    assert launcher.wait(30) == 2 and not abriu(P("i/jogo"))


def test_instalacao_antiga_e_aproveitada(servidor):
    pasta = P(shutil.copytree(AMOSTRA, "s"))
    shutil.copytree(AMOSTRA, "artemis-online/jogo")
    os.renames("artemis-online/jogo/dados", "artemis-online/baixando/dados")
    P("artemis-online/launcher.cfg").write_text("base=" + servidor(pasta))
    (pasta / "dados/mapa.txt").unlink()  # so the leftover in baixando must serve
    assert rodar("--raiz", ".", "--nao-abrir") == 0
    assert P("ATC/launcher.cfg").exists() and (JOGO / "dados/mapa.txt").read_bytes() == MAPA
    assert "Migracao do nome antigo: jogo movido" in log() and log().count("Atualizado") == 1


def test_servidor_novo_fica_no_launcher_cfg(servidor):
    nova = servidor()
    P("vazia").mkdir()
    assert rodar("--raiz", ".", "--base", servidor("vazia", "--base-nova", nova), "--nao-abrir") == 0
    assert (JOGO / "ATC.exe").exists()
    assert rodar("--raiz", ".", "--nao-abrir") == 0
    assert log().count("Lendo o manifesto") == 1 and "Lendo o manifesto de " + nova + "\n" in log()


def test_launcher_se_atualiza(servidor):
    shutil.copytree(RAIZ / "src", "v2", ignore=shutil.ignore_patterns("bin", "obj"))
    subprocess.run(["dotnet", "build", "v2", "-p:Version=2.0.0", "-o", "v2/saida"], check=True)
    novo = P("v2/saida", EXE.name)
    exe = P(shutil.copytree(EXE.parent, "l"), EXE.name)
    assert rodar("--raiz", ".", "--base", servidor(AMOSTRA, "--launcher", novo, "--launcher-versao", "3.0"), "--nao-abrir", exe=exe) == 0
    esperar(lambda: log().count("Saindo com codigo 0") == 2)
    assert "Launcher 2.0.0.0" in log() and log().count("Atualizando o launcher") == 1 and (JOGO / "ATC.exe").exists()
    assert exe.read_bytes() == novo.read_bytes() and not P("l/ATC_Launcher.exe.old").exists()
