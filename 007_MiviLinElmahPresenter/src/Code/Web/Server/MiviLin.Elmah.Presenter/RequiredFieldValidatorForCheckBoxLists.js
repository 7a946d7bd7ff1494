// Client side of RequiredFieldValidatorForCheckBoxLists: valid when a box of the list is checked.
function RequiredFieldValidatorForCheckBoxListsIsValid(val) {
    var list = document.getElementById(val.controltovalidate);
    if (list == null) {
        return true;
    }
    var boxes = list.getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) {
        if (boxes[i].checked) {
            return true;
        }
    }
    return false;
}
