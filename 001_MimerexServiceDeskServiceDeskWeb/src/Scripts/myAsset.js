// Tiles / Table (my asset): the display mode of the person's assets kept (Person/ChangeMyAssetDisplayMode), the
// tab shown again in it.
function changeMyAssetDisplayMode(mode) {
    ask(AppBase + 'Person/ChangeMyAssetDisplayMode', 'POST', { id: mode }).then(showAnswer);
}
