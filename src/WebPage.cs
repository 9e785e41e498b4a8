/*
 * Holds the whole browser remote-control page as one HTML string with inline CSS and script, for
 * serving to a browser. The script reads the API key from the URL fragment or from localStorage
 * and sends it as the X-Api-Key header on every fetch to the /api endpoints. It also appends the
 * chosen display or group as a target query parameter on every path except /api/targets. Each
 * action runs through act, which shows a green or red message and then calls refresh. refresh runs
 * at load and every 10 seconds: it rebuilds the target list, the status line and the slot table.
 */
namespace PixelShow;

// De ingebouwde webpagina voor de afstandsbediening vanuit een browser: sleutel,
// display of groep kiezen, scherm aan/uit, helderheid, tekst, plaatje en geheugenslots.
static class WebPage
{
    /// <summary>
    /// The raw string literal keeps the markup verbatim, and the closing quotes' indentation is
    /// stripped from every line. In api, a target "g1" turns /api/power?on=1 into
    /// /api/power?on=1&amp;target=g1. A non-OK reply throws the JSON error text, or "Fout" plus the
    /// status code. loadTargets skips rebuilding the select when the id, name and kind list is
    /// unchanged, and keeps the current choice if it still exists. Slot ticks survive refreshes but
    /// are dropped for slots that have vanished. The slider restarts a 300 ms timer on each input,
    /// so it posts only after the slider has been still for 300 ms.
    /// </summary>
    public const string Html = """
        <!doctype html>
        <html lang="nl">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>PixelShow</title>
        <style>
          :root { color-scheme: dark; }
          body { font-family: Segoe UI, system-ui, sans-serif; background: #141418; color: #e8e8ee; margin: 0; padding: 16px; max-width: 640px; margin-inline: auto; }
          h1 { font-size: 22px; margin: 0 0 4px; }
          h1 span { color: #ffa000; }
          h2 { font-size: 15px; margin: 0 0 8px; color: #ffa000; }
          section { background: #1e1e24; border-radius: 8px; padding: 12px 14px; margin: 12px 0; }
          label { display: inline-block; margin: 4px 10px 4px 0; }
          input[type=text], input[type=number], input[type=password] { background: #101014; color: inherit; border: 1px solid #3a3a44; border-radius: 4px; padding: 5px 7px; }
          input[type=text].wide { width: 100%; box-sizing: border-box; }
          input[type=color] { vertical-align: middle; }
          button { background: #ffa000; color: #1a1200; border: 0; border-radius: 4px; padding: 7px 12px; margin: 4px 6px 4px 0; font-weight: 600; cursor: pointer; }
          button.plain { background: #34343e; color: #e8e8ee; }
          #status { font-size: 14px; margin: 2px 0 8px; }
          #msg { min-height: 20px; font-size: 14px; }
          #msg.ok { color: #7fd67f; }
          #msg.bad { color: #ff8080; }
          table { width: 100%; border-collapse: collapse; font-size: 14px; }
          td, th { text-align: left; padding: 3px 6px; border-bottom: 1px solid #2c2c34; }
          small { color: #9a9aa6; }
        </style>
        </head>
        <body>
        <h1>Pixel<span>Show</span></h1>
        <div id="status">Even geduld...</div>
        <div id="msg"></div>

        <section>
          <h2>Sleutel</h2>
          <input type="password" id="key" placeholder="API-sleutel" autocomplete="off">
          <button class="plain" onclick="saveKey()">Opslaan</button><br>
          <small>De sleutel staat in PixelShow onder Menu &gt; Instellingen. Hij wordt alleen in deze browser onthouden.</small>
        </section>

        <section>
          <h2>Display of groep</h2>
          <select id="target"></select><br>
          <small>Alles hieronder gaat naar het gekozen display of de gekozen groep.</small>
        </section>

        <section>
          <h2>Scherm</h2>
          <button onclick="act(() => api('POST','/api/power?on=1'))">Aan</button>
          <button class="plain" onclick="act(() => api('POST','/api/power?on=0'))">Uit</button><br>
          <label>Helderheid <input type="range" id="bright" min="0" max="100" value="50"> <span id="brightv">50</span> %</label>
        </section>

        <section>
          <h2>Tekst</h2>
          <input type="text" class="wide" id="text" placeholder="Tekst voor op het display" value="Hallo wereld!">
          <input type="text" class="wide" id="text2" placeholder="Tweede regel (leeg laten voor één regel)" style="margin-top:6px">
          <label>Kleur <input type="color" id="fore" value="#ffffff"></label>
          <label>Achtergrond <input type="color" id="back" value="#000000"></label>
          <label>Grootte <input type="number" id="size" value="12" min="4" max="32" style="width:60px"></label>
          <label><input type="checkbox" id="scroll" checked> Scrollen</label>
          <label><input type="checkbox" id="bold"> Vet</label>
          <label>Opslaan in slot <input type="number" id="tslot" value="0" min="0" max="4" style="width:60px"> <small>(0 = niet)</small></label><br>
          <label><input type="checkbox" id="native"> Door het display laten weergeven</label>
          <label>Effect
            <select id="anim"><option value="0">Stilstaand</option><option value="1" selected>Naar links scrollen</option><option value="2">Naar rechts scrollen</option><option value="5">Knipperen</option><option value="6">Ademen</option><option value="7">Effect 7</option></select>
          </label><br>
          <button onclick="sendText()">Tekst tonen</button>
        </section>

        <section>
          <h2>Plaatje of animatie</h2>
          <input type="file" id="file" accept="image/*"><br>
          <label>Passen
            <select id="fit"><option value="fit">Passend (zwarte randen)</option><option value="fill">Vullen (bijsnijden)</option><option value="stretch">Uitrekken</option></select>
          </label>
          <label>Opslaan in slot <input type="number" id="islot" value="0" min="0" max="4" style="width:60px"> <small>(0 = niet)</small></label><br>
          <button onclick="sendImage()">Plaatje tonen</button>
        </section>

        <section id="slotsec">
          <h2>Geheugenslots</h2>
          <table id="slots"><tbody></tbody></table>
          <small id="noslots">Er zijn geen opgeslagen slots bekend.</small><br>
          <small>De volgorde en de afspeellijst stel je in PixelShow zelf in.</small><br>
          <button onclick="playSlots(false)">Geselecteerde afspelen</button>
          <button class="plain" onclick="act(() => api('POST','/api/slots/playlist'))">Afspeellijst afspelen</button>
          <button class="plain" onclick="playSlots(true)">Alles afspelen</button>
          <button class="plain" onclick="deleteSlots()">Geselecteerde wissen</button>
        </section>

        <section>
          <h2>Alles wissen</h2>
          <button class="plain" onclick="if (confirm('Alle opgeslagen inhoud van het display wissen?')) act(() => api('POST','/api/clear'))">Alles wissen</button>
        </section>

        <script>
        const $ = id => document.getElementById(id);
        let key = '';
        try {
          const h = new URLSearchParams(location.hash.slice(1)).get('key');
          if (h) { localStorage.setItem('pixelshow_key', h); history.replaceState(null, '', location.pathname); }
          key = localStorage.getItem('pixelshow_key') || '';
        } catch (e) { }
        $('key').value = key;

        function saveKey() {
          key = $('key').value.trim();
          try { localStorage.setItem('pixelshow_key', key); } catch (e) { }
          refresh();
        }

        async function api(method, path, body, headers) {
          const opt = { method, headers: Object.assign({ 'X-Api-Key': key }, headers || {}) };
          if (body !== undefined) opt.body = body;
          const t = $('target').value;
          if (t && !path.startsWith('/api/targets')) path += (path.includes('?') ? '&' : '?') + 'target=' + encodeURIComponent(t);
          const r = await fetch(path, opt);
          let j = {};
          try { j = await r.json(); } catch (e) { }
          if (!r.ok) throw new Error(j.error || ('Fout ' + r.status));
          return j;
        }

        function msg(text, bad) {
          const m = $('msg');
          m.textContent = text;
          m.className = bad ? 'bad' : 'ok';
        }

        async function act(fn, okText) {
          try { await fn(); msg(okText || 'Gelukt.'); }
          catch (e) { msg(e.message, true); }
          refresh();
        }

        let targetsKey = '';
        async function loadTargets() {
          const j = await api('GET', '/api/targets');
          const list = j.targets || [];
          const k = JSON.stringify(list.map(t => [t.id, t.name, t.kind]));
          if (k === targetsKey) return;
          targetsKey = k;
          const sel = $('target');
          const keep = sel.value;
          sel.replaceChildren();
          for (const t of list) {
            const o = document.createElement('option');
            o.value = t.id;
            o.textContent = (t.kind === 'group' ? 'Groep: ' : '') + t.name;
            sel.appendChild(o);
          }
          if (keep && list.some(t => t.id === keep)) sel.value = keep;
        }

        async function refresh() {
          try {
            await loadTargets();
            const s = await api('GET', '/api/status');
            const group = s.kind === 'group';
            $('status').textContent = s.connected
              ? (group ? 'Groep ' : 'Verbonden met ') + s.device + ' (' + s.width + ' × ' + s.height + ')' + (s.busy ? ' - bezig' : '')
              : (group ? 'Niet alle displays van de groep zijn verbonden met PixelShow.' : 'Het display is niet verbonden met PixelShow.');
            $('slotsec').style.display = group ? 'none' : '';
            renderSlots(s.slots || []);
          } catch (e) {
            $('status').textContent = e.message;
          }
        }
        $('target').addEventListener('change', () => { ticked.clear(); refresh(); });

        const ticked = new Set();   // aangevinkte vakken blijven staan bij het verversen

        function renderSlots(list) {
          const body = document.querySelector('#slots tbody');
          const present = new Set(list.map(s => String(s.slot)));
          for (const t of Array.from(ticked)) if (!present.has(t)) ticked.delete(t);
          body.replaceChildren();
          $('noslots').style.display = list.length ? 'none' : '';
          for (const s of list) {
            const tr = document.createElement('tr');
            const td0 = document.createElement('td');
            const cb = document.createElement('input');
            cb.type = 'checkbox'; cb.value = s.slot;
            cb.checked = ticked.has(String(s.slot));
            cb.addEventListener('change', () => { if (cb.checked) ticked.add(String(s.slot)); else ticked.delete(String(s.slot)); });
            td0.appendChild(cb);
            tr.appendChild(td0);
            for (const t of [s.slot, s.name, s.kind, s.hasCopy ? '' : '(geen kopie)']) {
              const td = document.createElement('td');
              td.textContent = t;
              tr.appendChild(td);
            }
            body.appendChild(tr);
          }
        }

        function selectedSlots() {
          return Array.from(document.querySelectorAll('#slots input:checked')).map(c => c.value);
        }

        function playSlots(all) {
          const ids = all ? Array.from(document.querySelectorAll('#slots input')).map(c => c.value) : selectedSlots();
          if (!ids.length) { msg('Kies eerst een of meer slots.', true); return; }
          act(() => api('POST', '/api/slots/play?slots=' + ids.join(',')));
        }

        function deleteSlots() {
          const ids = selectedSlots();
          if (!ids.length) { msg('Kies eerst een of meer slots.', true); return; }
          if (confirm('Geselecteerde slots wissen?')) act(() => api('POST', '/api/slots/delete?slots=' + ids.join(',')));
        }

        function sendText() {
          const body = {
            text: $('text').value, color: $('fore').value, background: $('back').value,
            size: Number($('size').value), scroll: $('scroll').checked, bold: $('bold').checked,
            slot: Number($('tslot').value)
          };
          if ($('text2').value.trim()) body.text2 = $('text2').value;
          if ($('native').checked) { body.native = true; body.animation = Number($('anim').value); }
          const json = JSON.stringify(body);
          act(() => api('POST', '/api/text', json, { 'Content-Type': 'application/json' }), 'Tekst verstuurd.');
        }

        function sendImage() {
          const f = $('file').files[0];
          if (!f) { msg('Kies eerst een plaatje.', true); return; }
          act(() => api('POST', '/api/image?fit=' + $('fit').value + '&slot=' + Number($('islot').value), f), 'Plaatje verstuurd.');
        }

        let brightTimer = 0;
        $('bright').addEventListener('input', () => {
          $('brightv').textContent = $('bright').value;
          clearTimeout(brightTimer);
          brightTimer = setTimeout(() => act(() => api('POST', '/api/brightness?value=' + $('bright').value)), 300);
        });

        refresh();
        setInterval(refresh, 10000);
        </script>
        </body>
        </html>
        """;
}
