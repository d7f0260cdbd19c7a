// Shared by every page: the WebView2 bridge, Esc, theme, and small render helpers.
// Host -> page: {"type":"state","state":{...}} or {"type":"<name>",...}; page -> host: {"action":"<name>",...}.
var S = {};
var handlers = {};
var wv = window.chrome && window.chrome.webview;

function post(action, fields)
{
    var m = { action: action };
    for (var k in fields || {}) m[k] = fields[k];
    if (wv) wv.postMessage(m);
}

function on(type, fn) { handlers[type] = fn; }

if (wv) wv.addEventListener('message', function (e)
{
    var m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
    if (!m) return;
    if (m.type === 'state')
    {
        S = m.state || {};
        applyTheme(S);
    }
    if (handlers[m.type]) handlers[m.type](m.type === 'state' ? S : m);
});

document.addEventListener('keydown', function (e)
{
    if (e.key === 'Escape') post('escape');
});

function applyTheme(s)
{
    var b = document.body;
    if (s.theme) b.setAttribute('data-theme', s.theme);
    if (s.colorTheme) b.setAttribute('data-color', s.colorTheme);
    if (s.fontId) b.setAttribute('data-font', s.fontId);
}

// Any element with data-a posts that action on click (buttons) or change (inputs, selects).
// Its other data-* attributes are the message fields; data-bool / data-str / data-num name the field
// that carries the control's checked state, text or number.
function fieldsOf(t)
{
    var f = {};
    for (var k in t.dataset)
        if (k !== 'a' && k !== 'bool' && k !== 'str' && k !== 'num') f[k] = t.dataset[k];
    if (t.dataset.bool) f[t.dataset.bool] = t.checked;
    if (t.dataset.str) f[t.dataset.str] = t.value;
    if (t.dataset.num) f[t.dataset.num] = parseInt(t.value, 10) || 0;
    return f;
}

document.addEventListener('click', function (e)
{
    var t = e.target.closest('[data-a]');
    if (!t || t.tagName === 'INPUT' || t.tagName === 'SELECT' || t.disabled) return;
    e.preventDefault();
    post(t.dataset.a, fieldsOf(t));
});

document.addEventListener('change', function (e)
{
    var t = e.target;
    if (t.dataset && t.dataset.a && (t.tagName === 'INPUT' || t.tagName === 'SELECT')) post(t.dataset.a, fieldsOf(t));
});

// Render helpers
function esc(v)
{
    return v == null ? '' : String(v).replace(/[&<>"']/g, function (c)
    {
        return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c];
    });
}

function $(id) { return document.getElementById(id); }

function list(items, fn, empty)
{
    return items && items.length ? items.map(fn).join('') : (empty ? '<p class="dim">' + esc(empty) + '</p>' : '');
}

function btn(label, action, fields, cls, off)
{
    var a = ' data-a="' + action + '"';
    for (var k in fields || {}) a += ' data-' + k.replace(/[A-Z]/g, function (c) { return '-' + c.toLowerCase(); }) + '="' + esc(fields[k]) + '"';
    return '<button' + a + (cls ? ' class="' + cls + '"' : '') + (off ? ' disabled' : '') + '>' + esc(label) + '</button>';
}

function ago(ms)
{
    if (!ms) return 'never';
    var m = Math.round((Date.now() - ms) / 60000);
    if (m < 1) return 'just now';
    if (m < 60) return m + ' min ago';
    if (m < 1440) return Math.round(m / 60) + ' h ago';
    return Math.round(m / 1440) + ' d ago';
}

function inDays(d) { return d === 0 ? 'today' : d === 1 ? 'tomorrow' : 'in ' + d + ' days'; }

function plural(n, w, p) { return n + ' ' + (n === 1 ? w : p || w + 's'); }

// Rows shared by the quick panel and the main window.
function storyRow(h, action)
{
    var f = action === 'openUrl' ? { url: h.url } : { game: h.game };
    return '<div class="row' + (h.seen ? '' : ' new') + '"><div class="grow">' +
        (h.patch ? '<span class="tag">patch</span> ' : '') + btn(h.title, action, f, 'link') +
        '<div class="dim">' + esc(h.game || '') + (h.source ? ' · ' + esc(h.source) : '') + ' · ' + ago(h.ts) + '</div></div></div>';
}

function gameRow(g)
{
    return '<div class="row"><div class="grow"><b>' + esc(g.title) + '</b>' + (g.playing ? ' <span class="tag ok">playing</span>' : '') +
        (g.newCount ? ' <span class="badge">' + g.newCount + ' new</span>' : '') +
        '<div class="dim">' + esc(g.launcher) + (g.lastPlayed ? ' · played ' + ago(g.lastPlayed) : '') +
        (g.newestLabel ? ' · ' + esc(g.newestLabel) : '') + '</div></div>' +
        (g.hasUpdate ? btn('Update', 'updateGame', { key: g.updateKey }) : '') +
        btn('News', 'openDigest', { game: g.title }) +
        btn(g.pinned ? 'Unpin' : 'Pin', 'togglePin', { game: g.title }) +
        btn(g.playing ? 'Playing' : 'Play', 'launchGame', { key: g.key }, 'main', !g.canLaunch || g.playing) + '</div>';
}

function updateRow(u)
{
    return '<div class="row"><div class="grow"><b>' + esc(u.title) + '</b> <span class="tag">' + esc(u.kind) + '</span>' +
        '<div class="dim">' + esc(u.status) + ' · ' + esc(u.launcher) + (u.size ? ' · ' + esc(u.size) : '') +
        (u.notes ? ' · ' + esc(u.notes) + (u.notesSource ? ' (' + esc(u.notesSource) + ')' : '') : '') + '</div></div>' +
        (u.hasNotes ? btn('Notes', 'openNotes', { key: u.key }) : '') +
        (u.canUpdate ? btn('Update', 'updateGame', { key: u.key }, 'main') : '') + '</div>';
}

function sinceRow(r)
{
    return '<div class="row"><div class="grow"><b>' + esc(r.title) + '</b><div class="dim">' + plural(r.patches, 'patch', 'patches') +
        ' · ' + plural(r.articles, 'article') + (r.lastPlayed ? ' · played ' + ago(r.lastPlayed) : ' · first time here') + '</div></div>' + btn('Open', 'openDigest', { game: r.title }) + '</div>';
}

function releaseRow(r)
{
    return '<div class="row"><div class="grow">' + btn(r.title, 'openRelease', { url: r.url || '' }, 'link') +
        (r.isLibraryMatch ? ' <span class="tag ok">in library</span>' : '') +
        '<div class="dim">' + esc(r.type || '') + ' · ' + esc(r.date) + ' · ' + inDays(r.days) + '</div></div></div>';
}

function launcherRow(l)
{
    return '<div class="row"><div class="grow">' + esc(l.name) + '</div>' +
        (l.installed ? btn('Open', 'openLauncher', { key: l.key }) : '<span class="dim">not installed</span>') + '</div>';
}

function driverRow(d)
{
    return '<div class="row"><div class="grow"><b>' + esc(d.name) + '</b><div class="dim">' +
        esc([d.kind, d.brand, d.version, d.date].filter(Boolean).join(' · ')) + '</div></div>' +
        btn('Driver news', 'openDriverLink', { key: d.key }) + '</div>';
}

function playingBox(s)
{
    if (!s.playing) return '';
    return '<div class="card"><span class="tag ok">Now playing</span> <b>' + esc(s.playing.title) + '</b> · ' +
        s.playing.newCount + ' new ' + btn('What changed', 'openDigest', { game: s.playing.title }) + '</div>';
}

// Re-render a container, keeping open <details> (by id), typed-in text and focus across state pushes.
document.addEventListener('input', function (e) { e.target._typed = true; });

function render(el, html)
{
    var open = {}, typed = {}, focus = document.activeElement && document.activeElement.id;
    el.querySelectorAll('details[id]').forEach(function (d) { open[d.id] = d.open; });
    el.querySelectorAll('input[id]').forEach(function (i) { if (i._typed) typed[i.id] = i.value; });
    el.innerHTML = html;
    for (var k in open) if ($(k)) $(k).open = open[k];
    for (k in typed) if ($(k)) { $(k).value = typed[k]; $(k)._typed = true; }
    if (focus && $(focus)) $(focus).focus();
}
