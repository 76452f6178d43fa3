// Clears the search filter boxes and drop-downs of the Task Rollup part with the given ID and,
// unless refresh is 0, posts the page back with them empty.
function resetAETRfilter(id, refresh) {
  var form = document.forms[0];
  for (var i = 0; i < form.elements.length; i++) {
    var el = form.elements[i];
    if (!el.id) continue;
    if (el.id.indexOf('AETR' + id + 'tbox') >= 0) el.value = '';
    else if (el.id.indexOf('AETR' + id + 'combo') >= 0) el.selectedIndex = 0;
  }
  if (refresh != 0) form.submit();
}
