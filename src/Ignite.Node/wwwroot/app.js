// The node's web page: signs in through /api/auth (with the password change the API may ask for first),
// lists the servers from /api/instances, adds one (POST /api/instances, the games from GET /api/adapters),
// starts, stops and restarts them with node commands (POST /api/commands), follows one server's players,
// chat and log (GET /api/instances/{id}?logCursor=…), and runs typed commands. A refusal's {error} is shown where it was asked for.
'use strict';

const $ = selector => document.querySelector(selector);
let openId = null, openName = '', logCursor = null, timer = null, shown = {};

async function api(method, path, body) {
  const response = await fetch('/api/' + path, {
    method,
    headers: body === undefined ? {} : { 'Content-Type': 'application/json' },
    body: body === undefined ? undefined : JSON.stringify(body),
  });
  const answer = await response.json().catch(() => ({}));
  if (response.status === 401 && path !== 'auth/login') show('login');
  if (!response.ok) throw new Error([answer.error, ...(answer.errors ?? [])].filter(Boolean).join(' ') || `${response.status} ${response.statusText}`);
  return answer;
}

function element(tag, text, className) {
  const e = document.createElement(tag);
  if (text !== undefined) e.textContent = text;
  if (className) e.className = className;
  return e;
}

function button(label, act) {
  const b = element('button', label);
  b.addEventListener('click', act);
  return b;
}

function row(cells) {
  const tr = element('tr');
  for (const cell of cells) {
    const td = element('td');
    td.append(...[cell].flat());
    tr.append(td);
  }
  return tr;
}

const time = t => new Date(t).toLocaleTimeString();

// Replaces a part of the page only when what it shows has changed, so a button is not swapped out under a click.
function render(key, value, draw) {
  const json = JSON.stringify(value);
  if (shown[key] !== json) { shown[key] = json; draw(value); }
}

function show(view) {
  for (const id of ['login', 'password', 'node']) $('#' + id).hidden = id !== view;
  $('#logout').hidden = view === 'login';
  if (view === 'login') $('#who').textContent = '';
  clearTimeout(timer);
  timer = null;
  if (view === 'node') poll();
}

function signedIn(me) {
  $('#who').textContent = `${me.name} (${me.role})`;
  show(me.mustChangePassword ? 'password' : 'node');
}

async function begin() {
  try { signedIn(await api('GET', 'auth/me')); } catch { show('login'); }
}

async function poll() {
  await refresh();
  if (!$('#node').hidden) timer = setTimeout(poll, 2000);
}

async function refresh() {
  try {
    render('servers', await api('GET', 'instances'), drawServers);
    $('#node .error').textContent = '';
  } catch (e) { $('#node .error').textContent = e.message; }
  if (!openId) return;

  // A refresh that overlapped another for the same lines leaves them to it, so no line is shown twice.
  const id = openId, since = logCursor;
  try {
    const detail = await api('GET', `instances/${id}` + (since === null ? '' : `?logCursor=${since}`));
    if (id === openId && since === logCursor) drawServer(detail);
  } catch (e) { $('#server .error').textContent = e.message; }
}

function drawServers(servers) {
  const rows = servers.map(s => {
    const state = s.progress ? `${s.state}: ${s.progress.activity}` : s.state;
    const tr = row([s.name, s.adapterId, state, `${s.playerCount}/${s.maxPlayers}`, [
      button('Start', () => run(`start ${s.id}`)),
      button('Stop', () => run(`stop ${s.id}`)),
      button('Restart', () => run(`restart ${s.id}`)),
      button('Open', () => open(s)),
    ]]);
    if (s.id === openId) { tr.className = 'open'; openName = s.name; }
    return tr;
  });
  if (rows.length === 0) rows.push(row(['No servers yet. Add one with New.']));
  $('#servers tbody').replaceChildren(...rows);
}

function open(server) {
  openId = server.id;
  openName = server.name;
  logCursor = null;
  shown = {};
  $('#log').textContent = '';
  $('#server .error').textContent = '';
  $('#server').hidden = false;
  refresh();
}

function drawServer(d) {
  $('#server h2').textContent = `${openName} — ${d.state}`;
  $('#server .error').textContent = '';

  render('players', d.players, players => {
    const rows = (players ?? []).map(p => row([p.name, element('small', p.platformId), [
      button('Kick', () => act(p, 'kick')),
      button('Ban', () => act(p, 'ban')),
    ]]));
    if (rows.length === 0) rows.push(row([players ? 'Nobody is on.' : 'Players cannot be seen here.']));
    $('#players tbody').replaceChildren(...rows);
  });

  render('chat', d.chat, chat => {
    const list = $('#chat');
    list.replaceChildren(...(chat ?? []).map(m => {
      const li = element('li');
      li.append(element('time', time(m.timestamp)), ' ', element('b', m.authorName), ' ', m.message);
      return li;
    }));
    list.scrollTop = list.scrollHeight;
  });

  const log = $('#log');
  if (!d.logs) log.textContent = 'You may not see this server\'s log.';
  for (const line of d.logLines) {
    log.append(element('span', time(line.timestamp) + ' ', 'time'), `${line.level} ${line.message}\n`);
  }
  while (log.childNodes.length > 1000) log.firstChild.remove();
  if (d.logLines.length > 0) log.scrollTop = log.scrollHeight;
  logCursor = d.logCursor;
}

async function act(player, what) {
  const reason = prompt(`${what === 'kick' ? 'Kick' : 'Ban'} ${player.name}? Reason:`, '');
  if (reason === null) return;
  try {
    await api('POST', `instances/${openId}/players/${encodeURIComponent(player.platformId)}/${what}`, { reason: reason || null });
    refresh();
  } catch (e) { $('#server .error').textContent = e.message; }
}

// A node command, as typed at the console; with a server open, it is the command's server.
async function run(command) {
  const output = $('#output');
  output.textContent += `> ${command}\n`;
  try {
    const result = await api('POST', 'commands', { command, instanceId: openId });
    output.textContent += [...result.output, result.message].filter(Boolean).join('\n') + '\n';
  } catch (e) { output.textContent += e.message + '\n'; }
  output.scrollTop = output.scrollHeight;
  refresh();
}

function onSubmit(form, act) {
  form.addEventListener('submit', async event => {
    event.preventDefault();
    const error = form.querySelector('.error') ?? form.closest('section').querySelector('.error');
    error.textContent = '';
    try { await act(Object.fromEntries(new FormData(form))); } catch (e) { error.textContent = e.message; }
  });
}

onSubmit($('#login'), async fields => {
  const me = await api('POST', 'auth/login', fields);
  $('#login').reset();
  signedIn(me);
});

onSubmit($('#password'), async fields => {
  await api('POST', 'auth/password', fields);
  $('#password').reset();
  signedIn(await api('GET', 'auth/me'));
});

// The New form: a fresh install is offered only for a game that can install itself; otherwise its folder is asked for.
let adapters = [];
function fitNew() {
  const form = $('#new'), fresh = adapters.find(a => a.id === form.adapterId.value)?.freshInstall;
  form.freshInstall.disabled = !fresh;
  if (!fresh) form.freshInstall.checked = false;
  form.querySelector('small').textContent = fresh ?? '';
  form.installPath.disabled = form.freshInstall.checked;
}

$('#add').addEventListener('click', async () => {
  const form = $('#new');
  form.hidden = !form.hidden;
  if (form.hidden) return;
  try {
    adapters = await api('GET', 'adapters');
    form.adapterId.replaceChildren(...adapters.map(a => Object.assign(element('option', a.displayName), { value: a.id })));
    fitNew();
  } catch (e) { form.querySelector('.error').textContent = e.message; }
});
$('#new').addEventListener('change', fitNew);

onSubmit($('#new'), async fields => {
  await api('POST', 'instances', { name: fields.name, adapterId: fields.adapterId, installPath: fields.installPath || null, freshInstall: 'freshInstall' in fields });
  $('#new').reset();
  $('#new').hidden = true;
  refresh();
});

onSubmit($('#say'), async fields => {
  await api('POST', `instances/${openId}/chat`, fields);
  $('#say').reset();
  refresh();
});

$('#command').addEventListener('submit', event => {
  event.preventDefault();
  const command = $('#command').command.value;
  $('#command').reset();
  run(command);
});

$('#logout').addEventListener('click', async () => {
  await api('POST', 'auth/logout').catch(() => {});
  openId = null;
  $('#server').hidden = true;
  begin();
});

begin();
