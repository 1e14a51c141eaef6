# Stands in for the account service, https://account.launcher.example (hosts.md §1, src/AuthClient.cs).
"""AccountService().handle(method, path, headers, body) -> (http status, JSON object).

Everything lives in memory and is computed from the requests: accounts, sessions, approved
computers (device tokens bound to X-LanveBex-Machine), codes and activity. One account is seeded
with characters and pokémon so every screen has something to show. Every code that a real service
would e-mail is printed to stdout instead."""
import json
import re
import secrets
import threading
import time
import urllib.parse
import uuid

RESEND_WAIT = 30      # seconds before another code may be sent
CODE_LIFE = 600       # seconds a code stays valid
ATTEMPTS = 5          # wrong codes before a code is spent
FAILURES = 5          # wrong passwords in a row before the account is blocked
BLOCK = 60            # seconds an account stays blocked
LIMIT = 8             # characters per account
WORLD, GAME_HOST, GAME_PORT = 'Redemption', 'game.launcher.example', 7172
DAY = 86400
MACHINE = re.compile(r'[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}')
ACCOUNT = re.compile(r'[\w.-]{3,32}')
EMAIL = re.compile(r'[^@\s]+@[^@\s]+\.[^@\s]+')
CHARACTER = re.compile(r'[^\W\d_]+( [^\W\d_]+)*')
BADGES = [('boulder', 'Rocha'), ('cascade', 'Cascata'), ('thunder', 'Trovão'), ('rainbow', 'Arco-íris'),
          ('soul', 'Alma'), ('marsh', 'Pântano'), ('volcano', 'Vulcão'), ('earth', 'Terra')]
# What a code is for, as printed beside it.
EMAIL_NOW, EMAIL_NEW = 'troca de e-mail, endereço atual', 'troca de e-mail, endereço novo'
MEDALS = ['Primeiros passos', 'A rota da floresta', 'O farol do porto', 'Sombras na torre',
          'A liga regional', 'O campeão']


class Refused(Exception):
    """An error reply: {"status":"error","code":…,"message":…} plus field/wait/attempts_left."""

    def __init__(self, status, code, message, field='', **extra):
        super().__init__(code)
        self.status = status
        self.answer = dict(status='error', code=code, message=message, **extra)
        if field:
            self.answer['field'] = field


def ok(**payload):
    return 200, dict(status='ok', **payload)


def mask(email):
    name, _, domain = email.partition('@')
    return name[:1] + '***@' + domain


def exp_for(level):
    # The classic experience curve: level 2 at 100 points.
    n = level - 1
    return (50 * n ** 3 - 150 * n ** 2 + 400 * n) // 3


def level_of(exp):
    level = 1
    while exp_for(level + 1) <= exp:
        level += 1
    return level


def mood(happiness):
    if happiness is None:
        return ''
    for floor, label in ((200, 'Radiante'), (150, 'Feliz'), (100, 'Contente'), (50, 'Indiferente')):
        if happiness >= floor:
            return label
    return 'Triste'


def units(text):
    # UTF-16 units, as the launcher counts a character name.
    return len(text.encode('utf-16-le')) // 2


def mon(place, species, looktype, level, slot=None, nick='', gender='m', stars=0, happiness=120,
        boost=0, shiny=False, fainted=False, aura=None, ribbons=()):
    return dict(place=place, slot=slot, species=species, nick=nick, gender=gender, looktype=looktype,
                level=level, stars=stars, happiness=happiness, boost=boost, shiny=shiny,
                fainted=fainted, aura=aura, ribbons=list(ribbons))


def character(name, sex, look, exp, now, level=1, online=False, last_login=0, online_time=0,
              town='Pallet', presence_hours=None, profession=None, clan=None, chapters=0,
              badges=0, seen=0, catches=0, pokemon=()):
    head, body, legs, feet, addons = look[1:]
    return dict(name=name, sex=sex, exp=exp, level=level, online=online, last_login=last_login,
                look=dict(type=look[0], head=head, body=body, legs=legs, feet=feet, addons=addons),
                online_time=online_time, town=town, presence_hours=presence_hours,
                profession=profession, clan=clan,
                trail=dict(chapters=chapters,
                           medals=[dict(index=i + 1, title=MEDALS[i], at=now - (chapters - i) * 9 * DAY)
                                   for i in range(chapters)]),
                badges=[dict(key=key, name=title, earned=i < badges,
                             earned_at=now - (8 - i) * 11 * DAY if i < badges else 0,
                             best_ms=95000 + 13750 * i if i < badges else 0)
                        for i, (key, title) in enumerate(BADGES)] if badges else None,
                seen=seen, catches=catches, pokemon=list(pokemon))


class AccountService:
    def __init__(self):
        self.lock = threading.Lock()
        self.accounts = {}     # casefolded name -> account
        self.sessions = {}     # session -> {'account': key, 'device': device id}
        self.challenges = {}   # challenge -> pending code
        self.seed('ash', 'pikachu2025', 'ash.ketchum@lanvebex.example')

    # ---- the seeded account ---------------------------------------------------------------

    def seed(self, name, password, email):
        now = int(time.time())
        account = self.new_account(name, email, password, now - 700 * DAY)
        account.update(vip_days=23, diamonds=1250)
        depot = ['Rattata', 'Pidgey', 'Caterpie', 'Weedle', 'Oddish', 'Psyduck', 'Geodude', 'Zubat',
                 'Abra', 'Machop', 'Tentacool', 'Ponyta', 'Slowpoke', 'Magnemite', 'Doduo', 'Seel',
                 'Grimer', 'Shellder', 'Gastly', 'Onix', 'Drowzee', 'Krabby']
        ash = [mon('team', 'Pikachu', 25, 88, 0, 'Faísca', stars=5, happiness=255, boost=12, shiny=True,
                   aura=dict(name='Aura elétrica', intensity=80), ribbons=['Campeão da Liga', 'Melhor amigo']),
               mon('team', 'Charizard', 6, 81, 1, stars=4, happiness=140, boost=8, ribbons=['Vulcão']),
               mon('team', 'Bulbasaur', 1, 62, 2, 'Bulba', 'f', 3, 210),
               mon('team', 'Squirtle', 7, 58, 3, stars=3, happiness=90, fainted=True),
               mon('team', 'Pidgeot', 18, 70, 4, 'Vento', 'f', 2, 160),
               mon('team', 'Snorlax', 243, 66, 5, stars=2, happiness=40, boost=3,
                   aura=dict(name='Aura do sono', intensity=35)),
               mon('daycare', 'Lapras', 231, 40, nick='Lala', gender='f', stars=4, happiness=180, shiny=True),
               mon('daycare', 'Eevee', 133 + 400, 12, happiness=None)]
        ash += [mon('depot', species, 200 + 7 * i, 5 + (i * 37) % 60, gender='mf'[i % 2], stars=i % 6,
                    happiness=(i * 53) % 256, shiny=i % 9 == 4, fainted=i % 7 == 3,
                    ribbons=['Captura rápida'] if i % 5 == 0 else ())
                for i, species in enumerate(depot)]
        misty = [mon('team', 'Starmie', 121, 60, 0, 'Estrela', 'f', 4, 200, 5, shiny=True,
                     aura=dict(name='Aura marinha', intensity=55)),
                 mon('team', 'Psyduck', 54, 35, 2, happiness=70, fainted=True),
                 mon('team', 'Goldeen', 118, 33, 3, gender='f', stars=1),
                 mon('depot', 'Horsea', 116, 22, gender='f', stars=2, happiness=150)]
        brock = [mon('team', 'Onix', 95, 55, 0, 'Pedrão', stars=3, happiness=130),
                 mon('team', 'Vulpix', 37, 41, 1, gender='f', happiness=230, ribbons=['Beleza']),
                 mon('daycare', 'Geodude', 74, 20, stars=1)]
        gary = [mon('team', 'Blastoise', 9, 98, 0, stars=5, happiness=190, boost=15,
                    aura=dict(name='Aura da maré', intensity=100)),
                mon('team', 'Umbreon', 197, 90, 1, 'Lua', 'f', 5, 220, 10, shiny=True)]
        jessie = [mon('team', 'Arbok', 24, 36, 0, 'Cobra', 'f', 2, 60),
                  mon('depot', 'Wobbuffet', 202, 30, happiness=255, ribbons=['Paciência'])]
        account['characters'] = [
            character('Ash Ketchum', 'm', (130, 78, 88, 58, 114, 3), 720000 * 12, now, online=True,
                      last_login=now - 1200, online_time=1_530_000, presence_hours=412,
                      profession=dict(name='Pesquisador', level=14, rank='Especialista', percent=62),
                      clan=dict(name='Alvorada', rank='Líder'), chapters=4, badges=5, seen=214,
                      catches=389, pokemon=ash),
            character('Misty', 'f', (137, 0, 86, 87, 95, 1), 4_200_000, now, last_login=now - 3 * DAY,
                      online_time=640_000, town='Cerulean', presence_hours=180,
                      profession=dict(name='Pescadora', level=9, rank='Aprendiz', percent=15),
                      clan=dict(name='Alvorada', rank='Membro'), chapters=2, badges=2, seen=96,
                      catches=130, pokemon=misty),
            character('Brock', 'm', (133, 115, 63, 76, 40, 2), 1_350_000, now, last_login=now - 9 * DAY,
                      online_time=300_000, town='Pewter', presence_hours=75,
                      profession=dict(name='Criador', level=20, rank='Mestre', percent=88),
                      chapters=1, badges=1, seen=51, catches=64, pokemon=brock),
            character('Gary Oak', 'm', (145, 19, 114, 0, 95, 0), 16_000_000, now, last_login=now - 40 * DAY,
                      online_time=2_100_000, town='Viridian', presence_hours=690,
                      profession=dict(name='Treinador', level=30, rank='Grão-mestre', percent=99),
                      clan=dict(name='Rivais', rank='Fundador'), chapters=6, badges=8, seen=388,
                      catches=512, pokemon=gary),
            character('Jessie', 'f', (150, 94, 0, 114, 79, 3), 210_000, now, last_login=now - 1 * DAY,
                      online_time=45_000, town='Celadon', clan=dict(name='Equipe Foguete', rank='Agente'),
                      seen=20, catches=9, pokemon=jessie),
            character('Sabrina', 'f', (140, 57, 52, 57, 57, 0), None, now, level=8)]
        for age, used in ((300, 2), (120, 40), (35, 1)):
            self.add_device(account, str(uuid.uuid4()), now - age * DAY, now - used * DAY)
        others = [d['machine'] for d in account['devices']]
        for days, kind, ip, who, count in ((60, 'password_changed', '187.64.12.9', 0, 1),
                                           (35, 'device_approved', '201.17.88.140', 2, 1),
                                           (35, 'login', '201.17.88.140', 2, 1),
                                           (20, 'login_failed', '', 1, 3),
                                           (6, 'login', '187.64.12.9', 0, 1),
                                           (2, 'login', '187.64.12.9', 0, 1)):
            account['events'].append(dict(kind=kind, at=now - days * DAY, ip=ip, machine=others[who], count=count))
        self.accounts[name.casefold()] = account
        print('[conta] conta de teste: %s / senha %s (%s)' % (name, password, email), flush=True)

    # ---- state helpers --------------------------------------------------------------------

    def new_account(self, name, email, password, created):
        return dict(name=name, email=email, password=password, created_at=created, vip_days=0,
                    diamonds=None, limit=LIMIT, characters=[], devices=[], events=[], next_device=1,
                    failures=0, blocked_until=0)

    def add_device(self, account, machine, approved, used):
        device = dict(id=account['next_device'], token=secrets.token_urlsafe(32), machine=machine,
                      approved_at=approved, last_used=used)
        account['next_device'] += 1
        account['devices'].append(device)
        return device

    def event(self, account, kind, machine):
        now = int(time.time())
        last = account['events'][-1] if account['events'] else None
        # Wrong passwords from one computer within an hour fold into one entry with a count.
        if kind == 'login_failed' and last and last['kind'] == kind and last['machine'] == machine \
                and now - last['at'] < 3600:
            last.update(at=now, count=last['count'] + 1)
            return
        # The launcher's own address: the server hands over no peer address.
        event = dict(kind=kind, at=now, ip='127.0.0.1', machine=machine, count=1)
        account['events'] = account['events'][-99:] + [event]

    def session(self, account, device):
        token = secrets.token_urlsafe(32)
        self.sessions[token] = dict(account=account['name'].casefold(), device=device['id'])
        return token

    def revoke(self, account, device=None):
        # Drops the account's sessions, or only those of one computer.
        key = account['name'].casefold()
        for token, held in list(self.sessions.items()):
            if held['account'] == key and device in (None, held['device']):
                del self.sessions[token]

    def approve(self, account, machine):
        # The computer that proved the e-mail gets a fresh token; its old token stops counting.
        now = int(time.time())
        device = next((d for d in account['devices'] if d['machine'] == machine), None)
        if device is None:
            device = self.add_device(account, machine, now, now)
            self.event(account, 'device_approved', machine)
        device.update(token=secrets.token_urlsafe(32), last_used=now)
        return device

    def signed_in(self, account, device):
        return dict(session=self.session(account, device), device_token=device['token'],
                    account=account['name'], email_masked=mask(account['email']))

    def send_code(self, purpose, to, digits, account=None, **extra):
        challenge = secrets.token_urlsafe(24)
        self.challenges[challenge] = dict(purpose=purpose, to=to, digits=digits, account=account, **extra)
        self.mail(challenge)
        return challenge

    def mail(self, challenge):
        pending = self.challenges[challenge]
        now = int(time.time())
        pending.update(code=''.join(secrets.choice('0123456789') for _ in range(pending['digits'])),
                       sent=now, expires=now + CODE_LIFE, attempts=ATTEMPTS)
        if pending['to']:
            print('[conta] código para %s (%s): %s' % (pending['to'], pending['purpose'], pending['code']), flush=True)
        else:
            print('[conta] recuperação pedida para uma conta que não existe: nenhum código enviado', flush=True)

    def take(self, c, purposes, account=None):
        """The pending code named in the request, once its code matches; it is then used up."""
        challenge = text(c, 'challenge')
        pending = self.challenges.get(challenge)
        if pending is None or pending['purpose'] not in purposes or \
                (account is not None and pending['account'] != account['name'].casefold()):
            raise Refused(410, 'code_expired', 'Este código não vale mais. Peça um novo.')
        if time.time() > pending['expires']:
            del self.challenges[challenge]
            raise Refused(410, 'code_expired', 'O código expirou. Peça um novo.')
        if not pending['to'] or text(c, 'code') != pending['code']:
            pending['attempts'] -= 1
            if pending['attempts'] <= 0:
                del self.challenges[challenge]
                raise Refused(400, 'invalid_code', 'Código incorreto. Peça um novo código.', 'code', attempts_left=0)
            raise Refused(400, 'invalid_code', 'Código incorreto.', 'code', attempts_left=pending['attempts'])
        del self.challenges[challenge]
        return pending

    def resend(self, c, purposes, account=None):
        challenge = text(c, 'challenge')
        pending = self.challenges.get(challenge)
        if pending is None or pending['purpose'] not in purposes or time.time() > pending['expires'] or \
                (account is not None and pending['account'] != account['name'].casefold()):
            raise Refused(410, 'code_expired', 'Este código não vale mais. Peça um novo.')
        wait = pending['sent'] + RESEND_WAIT - int(time.time())
        if wait > 0:
            raise Refused(429, 'rate_limited', 'Aguarde %d s para pedir outro código.' % wait, wait=wait)
        self.mail(challenge)
        return 200, dict(status='sent', wait=RESEND_WAIT)

    def find(self, name):
        return self.accounts.get(name.casefold()) if name else None

    def character_of(self, account, name):
        found = next((ch for ch in account['characters'] if ch['name'] == name), None)
        if found is None:
            raise Refused(404, 'character_not_found', 'Personagem não encontrado nesta conta.')
        return found

    # ---- the dispatcher -------------------------------------------------------------------

    def handle(self, method, path, headers, body):
        url = urllib.parse.urlsplit(path)
        action = ROUTES.get((method, url.path))
        if action is None:
            return 404, dict(status='error', code='not_found', message='Endereço desconhecido.')
        with self.lock:
            try:
                return action(self, self.call(method, url, headers, body))
            except Refused as refused:
                return refused.status, refused.answer

    def call(self, method, url, headers, body):
        c = Call()
        machine = headers.get('x-lanvebex-machine', '')
        if not MACHINE.fullmatch(machine):
            raise Refused(400, 'machine_unknown', 'Não foi possível identificar este computador.')
        c.machine = machine.lower()
        try:
            c.data = json.loads(body.decode('utf-8')) if body else {}
        except ValueError:
            c.data = None
        if not isinstance(c.data, dict):
            raise Refused(400, 'invalid_input', 'Pedido malformado.')
        c.query = urllib.parse.parse_qs(url.query)
        # The same rule as the launcher's: every GET, and these posts, carry a session.
        if method == 'GET' or url.path in ('/v1/logout', '/v1/play', '/v1/characters') \
                or url.path.startswith('/v1/account/'):
            auth = headers.get('authorization', '')
            c.token = auth[7:] if auth.startswith('Bearer ') else ''
            held = self.sessions.get(c.token)
            c.account = held and self.accounts.get(held['account'])
            c.device = c.account and next((d for d in c.account['devices'] if d['id'] == held['device']), None)
            if c.device is None:
                raise Refused(401, 'session_expired', 'Sua sessão expirou. Entre de novo.')
            c.device['last_used'] = int(time.time())
        return c

    def password(self, c, key, field):
        if text(c, key) != c.account['password']:
            raise Refused(403, 'wrong_password', 'Senha incorreta.', field)

    # ---- sign-in endpoints (#1-#6) --------------------------------------------------------

    def register(self, c):
        name, email, password = text(c, 'account').strip(), text(c, 'email').strip(), text(c, 'password')
        if not ACCOUNT.fullmatch(name):
            raise Refused(400, 'invalid_input', 'O nome da conta deve ter de 3 a 32 letras, números, pontos, '
                          'hífens ou sublinhados.', 'account')
        if self.find(name):
            raise Refused(409, 'account_taken', 'Este nome de conta já está em uso.', 'account')
        check_email(self, email, 'email')
        check_new_password(password, 'password')
        if c.data.get('accept_rules') is not True:
            raise Refused(400, 'rules_required', 'Aceite as regras do LanveBex para criar a conta.', 'accept_rules')
        challenge = self.send_code('cadastro', email, 6, name=name, email=email, password=password)
        return 200, dict(status='verify', challenge=challenge, reason='email', email_masked=mask(email),
                         wait=RESEND_WAIT)

    def login(self, c):
        account, now = self.find(text(c, 'account').strip()), int(time.time())
        if account and account['blocked_until'] > now:
            raise Refused(403, 'blocked', 'Muitas senhas erradas. Aguarde para tentar de novo.',
                          wait=account['blocked_until'] - now)
        if account is None or text(c, 'password') != account['password']:
            if account:
                self.event(account, 'login_failed', c.machine)
                account['failures'] += 1
                if account['failures'] >= FAILURES:
                    account.update(failures=0, blocked_until=now + BLOCK)
                    raise Refused(403, 'blocked', 'Muitas senhas erradas. Aguarde para tentar de novo.', wait=BLOCK)
            raise Refused(403, 'wrong_password', 'Conta ou senha incorretas.', 'password')
        account['failures'] = 0
        token = text(c, 'device_token')
        device = next((d for d in account['devices'] if token and d['token'] == token
                       and d['machine'] == c.machine), None)
        if device is None:
            # An unknown computer proves the e-mail first.
            challenge = self.send_code('aprovar computador', account['email'], 6, account['name'].casefold())
            return 200, dict(status='verify', challenge=challenge, reason='device',
                             email_masked=mask(account['email']), wait=RESEND_WAIT)
        device['last_used'] = now
        self.event(account, 'login', c.machine)
        return ok(session=self.session(account, device), account=account['name'], email_masked=mask(account['email']))

    def confirm(self, c):
        pending = self.take(c, ('cadastro', 'aprovar computador'))
        if pending['purpose'] == 'cadastro':
            if self.find(pending['name']):
                raise Refused(409, 'account_taken', 'Este nome de conta já foi usado por outra pessoa.', 'account')
            account = self.new_account(pending['name'], pending['email'], pending['password'], int(time.time()))
            self.accounts[pending['name'].casefold()] = account
        else:
            account = self.accounts[pending['account']]
        device = self.approve(account, c.machine)
        self.event(account, 'login', c.machine)
        return ok(**self.signed_in(account, device))

    def resend_code(self, c):
        return self.resend(c, ('cadastro', 'aprovar computador', 'recuperação'))

    def recovery(self, c):
        # Unknown accounts get the same answer, so the reply tells nothing about who exists.
        account = self.find(text(c, 'account').strip())
        challenge = self.send_code('recuperação', account and account['email'], 8,
                                   account and account['name'].casefold())
        return 200, dict(status='sent', challenge=challenge, wait=RESEND_WAIT)

    def recovery_confirm(self, c):
        check_new_password(text(c, 'new_password'), 'new_password')
        account = self.accounts[self.take(c, ('recuperação',))['account']]
        account.update(password=text(c, 'new_password'), failures=0, blocked_until=0)
        self.revoke(account)
        device = self.approve(account, c.machine)
        self.event(account, 'recovery', c.machine)
        return ok(**self.signed_in(account, device))

    # ---- characters (#7-#13) --------------------------------------------------------------

    def characters(self, c):
        return ok(characters=[roster(ch) for ch in c.account['characters']], limit=c.account['limit'])

    def create_character(self, c):
        name, sex = text(c, 'name').strip(), text(c, 'sex')
        if not (4 <= units(name) <= 20 and CHARACTER.fullmatch(name)):
            raise Refused(400, 'name_not_allowed', 'Use de 4 a 20 letras, sem números nem símbolos.', 'name')
        if sex not in ('m', 'f'):
            raise Refused(400, 'invalid_input', 'Escolha o sexo do personagem.', 'sex')
        if any(ch['name'].casefold() == name.casefold() for a in self.accounts.values() for ch in a['characters']):
            raise Refused(409, 'character_taken', 'Já existe um personagem com este nome.', 'name')
        if len(c.account['characters']) >= c.account['limit']:
            raise Refused(403, 'character_limit', 'Esta conta já tem %d personagens, o máximo.' % c.account['limit'])
        # The starting outfits in their usual first colours (Look.Starting).
        created = character(name, sex, (136 if sex == 'f' else 128, 78, 69, 58, 76, 0), 0, int(time.time()))
        c.account['characters'].append(created)
        return ok(character=roster(created))

    def play(self, c):
        chosen = self.character_of(c.account, text(c, 'character'))
        chosen['last_login'] = int(time.time())
        return ok(ticket=secrets.token_hex(16), character=chosen['name'], world=WORLD, host=GAME_HOST, port=GAME_PORT)

    def logout(self, c):
        del self.sessions[c.token]
        return ok()

    def overview(self, c):
        a = c.account
        return ok(account=dict(name=a['name'], email_masked=mask(a['email']), email_verified=True,
                               created_at=a['created_at'], vip_days=a['vip_days'], diamonds=a['diamonds'],
                               characters=len(a['characters']), limit=a['limit']))

    def detail(self, c):
        ch = self.character_of(c.account, c.query.get('name', [''])[0])
        exp = ch['exp']
        level = ch['level'] if exp is None else level_of(exp)
        floor, ceiling = exp_for(level), exp_for(level + 1)
        owned = ch['pokemon']
        answer = dict(roster(ch), online_time=ch['online_time'], experience=exp,
                      level_percent=0 if exp is None else (exp - floor) * 100 // (ceiling - floor),
                      xp_to_next=0 if exp is None else ceiling - exp, town=ch['town'],
                      vip_days=c.account['vip_days'], presence_hours=ch['presence_hours'], trail=ch['trail'],
                      profession=ch['profession'], clan=ch['clan'], badges=ch['badges'], team=team(ch),
                      pokedex=dict(species=len({p['species'] for p in owned}), seen=ch['seen'], catches=ch['catches']))
        return ok(character=answer)

    def pokemon(self, c):
        ch = self.character_of(c.account, c.query.get('name', [''])[0])
        order = {'team': 0, 'daycare': 1, 'depot': 2}
        listed = sorted(ch['pokemon'], key=lambda p: (order[p['place']], p['slot'] or 0))
        return ok(pokemon=[dict({k: v for k, v in p.items() if k != 'slot'}, happiness_label=mood(p['happiness']))
                           for p in listed[:500]], truncated=len(listed) > 500)

    # ---- account security (#14-#21) ------------------------------------------------------

    def change_password(self, c):
        self.password(c, 'current_password', 'current_password')
        new = text(c, 'new_password')
        check_new_password(new, 'new_password')
        if new == c.account['password']:
            raise Refused(400, 'invalid_input', 'A nova senha precisa ser diferente da atual.', 'new_password')
        c.account['password'] = new
        self.revoke(c.account)
        self.event(c.account, 'password_changed', c.machine)
        return ok(session=self.session(c.account, c.device))

    def start_email(self, c):
        self.password(c, 'password', 'password')
        new, current = text(c, 'new_email').strip(), c.account['email']
        if new.casefold() == current.casefold():
            raise Refused(400, 'invalid_input', 'Este já é o e-mail da conta.', 'new_email')
        check_email(self, new, 'new_email')
        challenge = self.send_code(EMAIL_NOW, current, 6, c.account['name'].casefold(), new_email=new)
        return 200, dict(status='verify', challenge=challenge, step='current', email_masked=mask(current),
                         wait=RESEND_WAIT)

    def confirm_email(self, c):
        pending = self.take(c, (EMAIL_NOW, EMAIL_NEW), c.account)
        new = pending['new_email']
        if pending['purpose'] == EMAIL_NOW:
            challenge = self.send_code(EMAIL_NEW, new, 6, pending['account'], new_email=new)
            return 200, dict(status='verify', challenge=challenge, step='new', email_masked=mask(new), wait=RESEND_WAIT)
        if email_taken(self, new):
            raise Refused(409, 'invalid_input', 'Este e-mail passou a ser usado por outra conta.', 'email')
        c.account['email'] = new
        self.event(c.account, 'email_changed', c.machine)
        del self.sessions[c.token]
        return ok(email_masked=mask(new), session=self.session(c.account, c.device))

    def resend_email(self, c):
        return self.resend(c, (EMAIL_NOW, EMAIL_NEW), c.account)

    def devices(self, c):
        listed = sorted(c.account['devices'], key=lambda d: -d['last_used'])
        return ok(devices=[dict(id=d['id'], this=d is c.device, approved_at=d['approved_at'], last_used=d['last_used'])
                           for d in listed])

    def remove_device(self, c):
        self.password(c, 'password', 'password')
        wanted = c.data.get('id')
        device = next((d for d in c.account['devices'] if type(wanted) is int and d['id'] == wanted), None)
        if device is None:
            raise Refused(404, 'device_not_found', 'Este computador já não está na conta.')
        c.account['devices'].remove(device)
        self.revoke(c.account, device=device['id'])
        self.event(c.account, 'device_removed', c.machine)
        return ok(signed_out=device is c.device)

    def sign_out_others(self, c):
        self.password(c, 'password', 'password')
        removed = len(c.account['devices']) - 1
        c.account['devices'] = [c.device]
        self.revoke(c.account)
        self.event(c.account, 'devices_signed_out', c.machine)
        return ok(session=self.session(c.account, c.device), removed=removed)

    def activity(self, c):
        # Kept oldest first (a folded failure stays last), so newest first is the reverse.
        return ok(events=[dict(kind=e['kind'], at=e['at'], ip=e['ip'], this=e['machine'] == c.machine, count=e['count'])
                          for e in reversed(c.account['events'])])


class Call:
    """One request: machine id, JSON body, query, and for authenticated calls the session's owner."""
    token = account = device = None


def text(c, key):
    value = c.data.get(key)
    return value if isinstance(value, str) else ''


def email_taken(service, email):
    return any(a['email'].casefold() == email.casefold() for a in service.accounts.values())


def check_email(service, email, field):
    if len(email) > 120 or not EMAIL.fullmatch(email):
        raise Refused(400, 'invalid_input', 'Informe um e-mail válido.', field)
    if email_taken(service, email):
        raise Refused(409, 'email_taken', 'Este e-mail já está em uso em outra conta.', field)


def check_new_password(password, field):
    if not 8 <= len(password) <= 64:
        raise Refused(400, 'invalid_input', 'A senha precisa ter de 8 a 64 caracteres.', field)


def team(ch):
    slots = [None] * 6
    for p in ch['pokemon']:
        if p['place'] == 'team':
            slots[p['slot']] = dict(species=p['species'], looktype=p['looktype'], level=p['level'],
                                    nick=p['nick'] or None, shiny=p['shiny'], stars=p['stars'], fainted=p['fainted'])
    return slots


def roster(ch):
    lead = next((slot for slot in team(ch) if slot), None)
    return dict(name=ch['name'], level=ch['level'] if ch['exp'] is None else level_of(ch['exp']), sex=ch['sex'],
                look=ch['look'], online=ch['online'], last_login=ch['last_login'],
                lead=lead and dict(species=lead['species'], looktype=lead['looktype'], shiny=lead['shiny']),
                profession=ch['profession'] and dict(name=ch['profession']['name'], level=ch['profession']['level']))


ROUTES = {
    ('POST', '/v1/accounts'): AccountService.register,
    ('POST', '/v1/login'): AccountService.login,
    ('POST', '/v1/challenges/confirm'): AccountService.confirm,
    ('POST', '/v1/challenges/resend'): AccountService.resend_code,
    ('POST', '/v1/recovery'): AccountService.recovery,
    ('POST', '/v1/recovery/confirm'): AccountService.recovery_confirm,
    ('GET', '/v1/characters'): AccountService.characters,
    ('POST', '/v1/characters'): AccountService.create_character,
    ('POST', '/v1/play'): AccountService.play,
    ('POST', '/v1/logout'): AccountService.logout,
    ('GET', '/v1/account'): AccountService.overview,
    ('GET', '/v1/characters/detail'): AccountService.detail,
    ('GET', '/v1/characters/pokemon'): AccountService.pokemon,
    ('POST', '/v1/account/password'): AccountService.change_password,
    ('POST', '/v1/account/email'): AccountService.start_email,
    ('POST', '/v1/account/email/confirm'): AccountService.confirm_email,
    ('POST', '/v1/account/email/resend'): AccountService.resend_email,
    ('GET', '/v1/account/devices'): AccountService.devices,
    ('POST', '/v1/account/devices/remove'): AccountService.remove_device,
    ('POST', '/v1/account/devices/others'): AccountService.sign_out_others,
    ('GET', '/v1/account/activity'): AccountService.activity,
}
