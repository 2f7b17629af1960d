var gridHelper = window.gridHelper || {};

// The webhooks a webhook command acts on: the selected rows, else the webhook of the page (Webhook/Index/id).
function commandWebhooks() {
    var ids = selectedKeys();
    return ids.length ? ids : [routeValue('id')];
}

// Remove (webhooks): the webhooks removed; a webhook's own page then goes back where it was opened from.
gridHelper.deleteWebhooks = function () {
    var own = !selectedKeys().length;
    ask(AppBase + 'Webhook/Delete', 'POST', { ids: commandWebhooks() }).then(function (response) {
        if (!response.ok) alert(response.statusText);
        else if (own) location.href = document.referrer || AppBase;
        else location.reload();
    });
};

// Turn on / Forbid (webhooks): the webhooks enabled or disabled; a rule that forbids it answers its message.
gridHelper.enableWebhooks = function (enable) {
    ask(AppBase + 'Webhook/EnableOrDisable', 'POST', { ids: commandWebhooks(), enable: enable }).then(showAnswer);
};
