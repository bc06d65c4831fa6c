# Stand-in (substituto de teste) de um servidor SMTP, não um servidor de correio real: o aiosmtpd do
# Debian escuta em loopback, oferece AUTH sem TLS, aceita só o usuário e a senha dados e grava cada
# mensagem recebida como NNN.eml na pasta dada.
# Uso: /usr/bin/python3 smtp_standin.py PORTA USUARIO SENHA PASTA
import itertools
import os
import sys
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

porta, usuario, senha, pasta = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
numeros = itertools.count(1)


def autenticar(server, session, envelope, mechanism, auth_data):
    valido = (isinstance(auth_data, LoginPassword)
              and auth_data.login.decode() == usuario and auth_data.password.decode() == senha)
    return AuthResult(success=valido, handled=False)


class Gravador:
    async def handle_DATA(self, server, session, envelope):
        nome = os.path.join(pasta, "%03d.eml" % next(numeros))
        with open(nome + ".tmp", "wb") as arquivo:
            arquivo.write(envelope.original_content)
        os.replace(nome + ".tmp", nome)
        return "250 Mensagem aceita"


controller = Controller(Gravador(), hostname="127.0.0.1", port=porta,
                        authenticator=autenticar, auth_require_tls=False)
controller.start()
print("SMTP stand-in em 127.0.0.1:%d, mensagens em %s" % (porta, pasta), flush=True)
try:
    while True:
        time.sleep(3600)
finally:
    controller.stop()
