/*
 * A script, meant to run in a WebView2 page, that keeps scroll position, typed text and keys in
 * step with the host through chrome.webview. The page posts JSON strings: scroll state tagged 's',
 * plus 'short', 'pw', 'nopw' and 'signin'. The host sends objects tagged 'go', 'text' or 'key'.
 * Scroll is reported only within 1.5 s of a wheel, pointer or key input, so moves made by the
 * script or by page code are not echoed back. Incoming 'text' and 'key' also count as input. That
 * lets the resulting scroll be reported and stops a pending 'go' restore, because apply does
 * nothing once userAt is later than goalAt.
 */
namespace PribeZa;

/// <summary>
/// The guard on window.__syncueWorld makes a second run in the same page do nothing, and subframes
/// are skipped because window.top must be the window itself. While scrolling, reports are throttled
/// to one per 100 ms, and a trailing report fires 120 ms after the last scroll event so the resting
/// position is sent. Each report carries y, x, height h and ratio r = y / (scrollHeight −
/// viewport), clamped to 0..1; y 500, height 2000 and viewport 1000 give r 0.5. An anchor selector
/// a and its offset ao are added when the element 4 px below the scroller's top centre, or one of
/// its eight nearest ancestors, gives a path of at most 120 characters.
/// </summary>
static class WorldBrowserPageScript
{
    /// <summary>
    /// On 'go' the target is chosen in order: the saved y if scrollHeight is within 2 px of the
    /// saved h, else the anchor's current top minus ao, else r times the new range (r 0.5 over a
    /// range of 2000 gives 1000). A target below the bottom glides to the bottom and retries on
    /// each resize; after 5 tries or 10 s it posts 'short'. Glides take 150 ms and ease out
    /// cubically. A 'go' that arrives during loading waits for DOMContentLoaded. For 'key', a
    /// keydown that the page cancels is followed only by a keyup. Tab wraps through visible
    /// focusable elements. Password fields are polled every second, and 'pw' or 'nopw' is sent on
    /// change.
    /// </summary>
    public const string Source = """
(() => {
  if (window.top !== window || window.__syncueWorld) return;
  window.__syncueWorld = true;
  const wv = window.chrome && window.chrome.webview;
  if (!wv) return;
  const now = () => performance.now();
  let userAt = -1e9;
  const mark = () => { userAt = now(); };
  addEventListener('wheel', mark, { capture: true, passive: true });
  addEventListener('pointerdown', mark, { capture: true, passive: true });
  addEventListener('keydown', mark, { capture: true, passive: true });
  const docEl = () => document.scrollingElement || document.documentElement;
  const isDoc = (sc) => sc === docEl();
  const viewH = (sc) => isDoc(sc) ? innerHeight : sc.clientHeight;
  const topOf = (sc) => isDoc(sc) ? 0 : sc.getBoundingClientRect().top;
  const path = (el) => {
    const parts = [];
    while (el && el.nodeType === 1 && el !== document.documentElement) {
      if (el.id && /^[A-Za-z][\w-]{0,40}$/.test(el.id)) { parts.unshift('#' + el.id); break; }
      let i = 1, s = el;
      while ((s = s.previousElementSibling)) if (s.tagName === el.tagName) i++;
      parts.unshift(el.tagName.toLowerCase() + ':nth-of-type(' + i + ')');
      el = el.parentElement;
    }
    const text = parts.join('>');
    return text.length > 0 && text.length <= 120 ? text : '';
  };
  const shortPath = (el) => {
    for (let i = 0; el && i < 8; i++, el = el.parentElement) { const p = path(el); if (p) return [p, el]; }
    return ['', null];
  };
  const round = (v) => Math.round(v * 10) / 10;
  const report = (sc) => {
    const y = sc.scrollTop, x = sc.scrollLeft, h = sc.scrollHeight, vh = viewH(sc);
    const box = isDoc(sc) ? { left: 0, width: innerWidth } : sc.getBoundingClientRect();
    let a = '', ao = 0;
    const hit = document.elementFromPoint(box.left + box.width / 2, Math.max(0, topOf(sc) + 4));
    if (hit) { const [p, el] = shortPath(hit); if (p) { a = p; ao = round(el.getBoundingClientRect().top - topOf(sc)); } }
    const max = h - vh;
    const msg = { t: 's', y: round(y), x: round(x), h: round(h), r: max > 0 ? Math.min(1, Math.max(0, y / max)) : 0 };
    if (a) { msg.a = a; msg.ao = ao; }
    if (!isDoc(sc)) { const p = path(sc); if (!p) return; msg.sc = p; }
    wv.postMessage(JSON.stringify(msg));
  };
  let lastSent = 0, quiet = 0;
  addEventListener('scroll', (e) => {
    if (now() - userAt > 1500) return;
    const t = e.target;
    const sc = (t === document || t === document.documentElement || t === document.body) ? docEl() : t;
    if (!(sc instanceof Element)) return;
    clearTimeout(quiet);
    if (now() - lastSent >= 100) { lastSent = now(); report(sc); }
    quiet = setTimeout(() => { lastSent = now(); report(sc); }, 120);
  }, { capture: true, passive: true });

  let goal = null, goalAt = 0, grow = 0, anim = 0, observer = null, pending = null;
  const scrollerOf = (g) => {
    if (g.sc) { try { const el = document.querySelector(g.sc); if (el) return el; } catch (_) { } }
    return docEl();
  };
  const targetOf = (g, sc) => {
    if (Math.abs(sc.scrollHeight - g.h) <= 2) return g.y;
    if (g.a) {
      try { const el = document.querySelector(g.a); if (el) return sc.scrollTop + (el.getBoundingClientRect().top - topOf(sc)) - (g.ao || 0); } catch (_) { }
    }
    const max = sc.scrollHeight - viewH(sc);
    return max > 0 ? (g.r || 0) * max : 0;
  };
  const glide = (sc, y, x) => {
    cancelAnimationFrame(anim);
    const max = Math.max(0, sc.scrollHeight - viewH(sc));
    const want = Math.min(Math.max(0, y), max);
    const from = sc.scrollTop, start = now();
    if (x) sc.scrollLeft = x;
    if (Math.abs(want - from) < 1) { sc.scrollTop = want; return; }
    const tick = () => {
      const k = Math.min(1, (now() - start) / 150);
      sc.scrollTop = from + (want - from) * (1 - Math.pow(1 - k, 3));
      if (k < 1) anim = requestAnimationFrame(tick);
    };
    anim = requestAnimationFrame(tick);
  };
  const apply = () => {
    if (!goal || userAt > goalAt) return;
    const sc = scrollerOf(goal);
    const y = targetOf(goal, sc);
    const max = sc.scrollHeight - viewH(sc);
    if (y > max + 2) {
      // 目標が今の文書より下 (無限スクロール): 一番下まで送って読み込みを待つ
      if (grow < 5 && now() - goalAt < 10000) { grow++; glide(sc, max, goal.x); return; }
      glide(sc, max, goal.x);
      goal = null;
      wv.postMessage(JSON.stringify({ t: 'short' }));
      return;
    }
    glide(sc, y, goal.x);
  };
  const watch = () => {
    if (observer) observer.disconnect();
    if (typeof ResizeObserver !== 'function' || !document.documentElement) return;
    observer = new ResizeObserver(() => {
      if (!goal) return;
      if (now() - goalAt > (grow > 0 ? 10000 : 3000)) { observer.disconnect(); return; }
      apply();
    });
    observer.observe(document.documentElement);
    if (document.body) observer.observe(document.body);
  };
  const go = (g) => {
    if (document.readyState === 'loading') { pending = g; return; }
    goal = g; goalAt = now(); grow = 0;
    apply();
    watch();
  };
  document.addEventListener('DOMContentLoaded', () => { if (pending) { const g = pending; pending = null; go(g); } });
  addEventListener('load', () => { if (goal && now() - goalAt < 3000) apply(); });

  const editable = (el) => !!el && (el.isContentEditable || el.tagName === 'TEXTAREA'
    || (el.tagName === 'INPUT' && !/^(button|submit|checkbox|radio|file|image|reset|range|color|hidden)$/i.test(el.type || '')));
  const fire = (el, type, key) => el.dispatchEvent(new KeyboardEvent(type, { key, code: key, bubbles: true, cancelable: true }));
  const isPw = (el) => !!el && el.tagName === 'INPUT' && (el.type || '').toLowerCase() === 'password';
  let pw = false;
  const checkPw = () => {
    const has = !!document.querySelector('input[type=password i]');
    if (has !== pw) { pw = has; wv.postMessage(JSON.stringify({ t: has ? 'pw' : 'nopw' })); }
  };
  setInterval(checkPw, 1000);
  addEventListener('DOMContentLoaded', checkPw);
  const insert = (v) => {
    const el = document.activeElement;
    if (!editable(el)) return;
    if (isPw(el)) wv.postMessage(JSON.stringify({ t: 'signin' }));
    if (el.isContentEditable) { document.execCommand('insertText', false, v); return; }
    try {
      const s = el.selectionStart ?? el.value.length, e = el.selectionEnd ?? s;
      el.setRangeText(v, s, e, 'end');
    } catch (_) { el.value += v; }
    el.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: 'insertText', data: v }));
  };
  const erase = (forward) => {
    const el = document.activeElement;
    if (!editable(el)) return;
    if (el.isContentEditable) { document.execCommand(forward ? 'forwardDelete' : 'delete'); return; }
    try {
      let s = el.selectionStart, e = el.selectionEnd;
      if (s === null || e === null) { el.value = el.value.slice(0, -1); }
      else {
        if (s === e) { if (forward) e = Math.min(el.value.length, e + 1); else s = Math.max(0, s - 1); }
        el.setRangeText('', s, e, 'end');
      }
    } catch (_) { el.value = el.value.slice(0, -1); }
    el.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: forward ? 'deleteContentForward' : 'deleteContentBackward' }));
  };
  const focusNext = (back) => {
    const all = Array.from(document.querySelectorAll('a[href],button,input,select,textarea,[tabindex]'))
      .filter((el) => !el.disabled && el.tabIndex >= 0 && el.offsetParent !== null);
    if (all.length === 0) return;
    const i = all.indexOf(document.activeElement);
    const next = all[(i < 0 ? 0 : i + (back ? all.length - 1 : 1)) % all.length];
    next.focus();
  };
  const key = (k) => {
    const el = document.activeElement || document.body;
    if (!fire(el, 'keydown', k)) { fire(el, 'keyup', k); return; }
    if (k === 'Enter') {
      if (el.tagName === 'TEXTAREA' || el.isContentEditable) insert('\n');
      else if (el.tagName === 'A' || el.tagName === 'BUTTON') el.click();
      else if (el.form) { if (el.form.requestSubmit) el.form.requestSubmit(); else el.form.submit(); }
    }
    else if (k === 'Backspace') erase(false);
    else if (k === 'Delete') erase(true);
    else if (k === 'Tab' || k === 'ShiftTab') focusNext(k === 'ShiftTab');
    else if (k === 'Escape') { if (el.blur) el.blur(); }
    else if (!editable(el)) {
      const sc = docEl(), page = viewH(sc) * 0.9;
      const by = { ArrowDown: 40, ArrowUp: -40, PageDown: page, PageUp: -page, Space: page }[k];
      if (by !== undefined) sc.scrollBy({ top: by });
      else if (k === 'Home') sc.scrollTop = 0;
      else if (k === 'End') sc.scrollTop = sc.scrollHeight;
    }
    else if (k === 'ArrowLeft' || k === 'ArrowRight') {
      try {
        const p = Math.max(0, (el.selectionStart || 0) + (k === 'ArrowLeft' ? -1 : 1));
        el.setSelectionRange(p, p);
      } catch (_) { }
    }
    fire(el, 'keyup', k);
  };

  wv.addEventListener('message', (e) => {
    const m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.t === 'go') go(m);
    else if (m.t === 'text' && typeof m.v === 'string') { mark(); insert(m.v); }
    else if (m.t === 'key' && typeof m.k === 'string') { mark(); key(m.k); }
  });
})();
""";
}
