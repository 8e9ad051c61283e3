# Stand-in for the SMTP server named in TeldetoWhiteboardSettings.xml (Debian's aiosmtpd): STARTTLS that allows
# TLS 1.0 (all that Mono's SmtpClient offers), AUTH for the settings' User and Pwd only, mail kept in a Maildir.
# Usage: /usr/bin/python3 smtpd.py SETTINGS CERT KEY MAILDIR; prints "ready" once it listens.
import ssl, sys, time, xml.etree.ElementTree as ET
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

settings, cert, key, maildir = sys.argv[1:]
account = {element.tag: element.text for element in ET.parse(settings).iter()}
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers('DEFAULT:@SECLEVEL=0')
context.load_cert_chain(cert, key)


def authenticate(server, session, envelope, mechanism, data):
    return AuthResult(success=isinstance(data, LoginPassword)
                      and (data.login.decode(), data.password.decode()) == (account['User'], account['Pwd']), handled=False)


Controller(Mailbox(maildir), hostname=account['Host'], port=int(account['Port']), tls_context=context,
           require_starttls=True, authenticator=authenticate, auth_required=True).start()
print('ready', flush=True)
while True:
    time.sleep(3600)
