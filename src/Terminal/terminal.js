// The terminal page of FoxTerm's terminal view (terminalview.cs): xterm.js, talking to the host
// through window.chrome.webview with the JSON messages terminalview.cs reads and writes.
(function () {
  'use strict';
  const host = window.chrome.webview;
  const post = message => host.postMessage(message);
  const term = new Terminal({ scrollback: 10000, allowProposedApi: true, fontSize: 14,
    fontFamily: 'Consolas, "DejaVu Sans Mono", "Liberation Mono", monospace' });
  const fit = new FitAddon.FitAddon();
  const element = document.getElementById('terminal');
  const buffer = () => term.buffer.active;
  const limit = 8000000;
  // version changes whenever rows may have moved, so a search answered against an older snapshot
  // asks for a new one.
  let version = 0, searchId = 0, searchVersion = -1;
  let zero = null;   // the empty hit last selected: xterm.js cannot select zero characters
  let marks = [];    // marked lines: { marker, decoration }

  // A row's text; trailing blanks are kept where the next row continues the same line.
  function rowText(row) {
    const line = buffer().getLine(row), next = buffer().getLine(row + 1);
    return line ? line.translateToString(!(next && next.isWrapped)) : '';
  }
  function character(row, x) {
    const line = buffer().getLine(row);
    return line ? Math.min(rowText(row).length, line.translateToString(false, 0, x).length) : 0;
  }
  function column(row, character) {
    const line = buffer().getLine(row);
    if (!line) return 0;
    let x = 0;
    for (let count = 0; x < term.cols && count < character; x++) {
      const cell = line.getCell(x);
      if (cell.getWidth() !== 0) count += (cell.getChars() || ' ').length;
    }
    while (x < term.cols && line.getCell(x).getWidth() === 0) x++;
    return x;
  }
  function lineStart(row) {
    while (row > 0 && buffer().getLine(row) && buffer().getLine(row).isWrapped) row--;
    return row;
  }
  function lineText(start) {
    let text = rowText(start);
    for (let row = start + 1; buffer().getLine(row) && buffer().getLine(row).isWrapped; row++) text += rowText(row);
    return text;
  }
  function markedRows() {
    return marks.filter(mark => !mark.marker.isDisposed).map(mark => mark.marker.line);
  }
  function availability() {
    post({ type: 'copyAvailability', text: term.hasSelection(), lines: term.hasSelection() || markedRows().length > 0 });
  }
  function findState(found, line, matches, error, completed) {
    post({ type: 'findState', found, line, matches, error: error || '',
      markedLines: markedRows().map(row => row + 1), completed });
  }
  function reveal(row) {
    if (row < buffer().viewportY || row >= buffer().viewportY + term.rows) term.scrollToLine(Math.max(0, row - (term.rows >> 1)));
  }
  function cursorRow() { return buffer().baseY + buffer().cursorY; }

  // Whole lines: those the selection touches, or else the marked lines; each ends with CRLF.
  function copyLines() {
    const selection = term.getSelectionPosition(), starts = [];
    if (selection) {
      const last = selection.end.x === 0 && selection.end.y > selection.start.y ? selection.end.y - 1 : selection.end.y;
      for (let row = selection.start.y; row <= last; row++) starts.push(lineStart(row));
    } else {
      markedRows().forEach(row => starts.push(lineStart(row)));
    }
    return [...new Set(starts)].sort((a, b) => a - b).map(start => lineText(start) + '\r\n').join('');
  }

  // The rows of the buffer (the last 8 million characters at most) with the selection, for the
  // host to search.
  function snapshot(id) {
    const rows = [];
    let first = buffer().length, count = 0;
    while (first > 0) {
      const text = rowText(first - 1);
      if (count + text.length > limit) break;
      count += text.length;
      first--;
      rows.push({ text, wrapped: buffer().getLine(first).isWrapped });
    }
    rows.reverse();
    const selection = term.getSelectionPosition();
    let start, end;
    if (selection) {
      start = { row: selection.start.y, character: character(selection.start.y, selection.start.x) };
      end = { row: selection.end.y, character: character(selection.end.y, selection.end.x) };
    } else {
      start = end = zero || { row: cursorRow(), character: character(cursorRow(), buffer().cursorX) };
    }
    searchId = id;
    searchVersion = version;
    return { type: 'searchSnapshot', id, rows, firstRow: first, start, end,
      skipZero: !selection && zero !== null, limited: first > 0 };
  }

  function setMarks(rows) {
    marks.forEach(mark => mark.marker.dispose());
    marks = [];
    rows.forEach(row => {
      const marker = term.registerMarker(row - cursorRow());
      if (!marker) return;
      const decoration = term.registerDecoration({ marker, width: term.cols, backgroundColor: '#5c4b00', layer: 'bottom' });
      marks.push({ marker, decoration });
    });
    availability();
  }

  function applySearch(message) {
    if (message.id !== searchId) return;
    if (version !== searchVersion) { post({ type: 'retrySearch', id: message.id }); return; }
    const hit = message.selection;
    if (hit) {
      term.clearSelection();
      zero = hit.zero ? { row: hit.startRow, character: hit.startColumn } : null;
      if (!hit.zero) {
        const x = column(hit.startRow, hit.startColumn);
        term.select(x, hit.startRow, (hit.endRow - hit.startRow) * term.cols + column(hit.endRow, hit.endColumn) - x);
      }
      reveal(hit.startRow);
    }
    if (message.marked.length > 0) setMarks(message.marked);
    findState(message.found, hit ? hit.startRow + 1 : 0, message.count, message.message, true);
  }

  // Moves the selection to the next or previous marked line, wrapping around.
  function moveToMark(previous) {
    const rows = markedRows().sort((a, b) => a - b);
    if (rows.length === 0) { findState(false, 0, 0, '', false); return; }
    const selection = term.getSelectionPosition();
    const from = selection ? selection.start.y : buffer().viewportY + (previous ? term.rows : -1);
    const target = previous ? [...rows].reverse().find(row => row < from) ?? rows[rows.length - 1]
      : rows.find(row => row > from) ?? rows[0];
    term.selectLines(target, target);
    reveal(target);
    findState(true, target + 1, rows.length, '', false);
  }

  host.addEventListener('message', event => {
    const message = event.data;
    switch (message.type) {
      case 'write': term.write(message.data, () => post({ type: 'written', id: message.id })); break;
      case 'clear': term.clear(); zero = null; version++; break;
      case 'copy': post({ type: 'selection', id: message.id, data: message.lines ? copyLines() : term.getSelection() }); break;
      case 'searchSnapshot': post(snapshot(message.id)); break;
      case 'applySearch': applySearch(message); break;
      case 'searchError': findState(false, 0, 0, message.message, true); break;
      case 'marks':
        if (message.action === 'clear') { setMarks([]); findState(false, 0, 0, '', false); }
        else moveToMark(message.action === 'previous');
        break;
    }
  });

  term.onData(data => post({ type: 'input', data }));
  term.onResize(size => { version++; post({ type: 'resize', cols: size.cols, rows: size.rows }); });
  term.onWriteParsed(() => version++);
  term.onSelectionChange(() => { if (term.hasSelection()) zero = null; availability(); });
  // Ctrl+F opens the host's Find dialog instead of reaching the remote side.
  term.attachCustomKeyEventHandler(event => {
    if (!event.ctrlKey || event.altKey || event.shiftKey || event.code !== 'KeyF') return true;
    if (event.type === 'keydown') post({ type: 'findRequested' });
    event.preventDefault();
    return false;
  });
  term.loadAddon(fit);
  term.open(element);
  fit.fit();
  new ResizeObserver(() => fit.fit()).observe(element);
  post({ type: 'ready' });
  post({ type: 'resize', cols: term.cols, rows: term.rows });
  term.focus();
})();
