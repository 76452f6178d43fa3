// Stand-in for SharePoint's client script (SP.SOD, SP.UI.ModalDialog), which the host's pages load
// on SharePoint: only the members the part calls. A dialog opens its url in a new window; the
// list forms it points at are SharePoint's pages and are not part of the example.
var SP = {
  SOD: {
    // SharePoint loads the named script on demand, then calls func; everything is loaded here.
    executeFunc: function (key, functionName, func) { if (func) func(); }
  },
  UI: {
    ModalDialog: {
      showModalDialog: function (options) { window.open(options.url, '_blank'); },
      // dialogResult 1 is SharePoint's DialogResult.OK: the page is loaded anew.
      RefreshPage: function (dialogResult) { if (dialogResult == 1) location.reload(); }
    }
  }
};
