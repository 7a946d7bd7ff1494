// Client side of RequiredFieldValidatorForCheckBoxLists: valid when a box of the list is checked.
function RequiredFieldValidatorForCheckBoxListsIsValid(val) {
    var valid = false;
    var list = document.getElementById(val.controltovalidate);
    var boxes = list == null ? [] : list.getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) {
        valid = valid || boxes[i].checked;
    }
    // Mono's validation script leaves showing the message to the evaluation function.
    ValidatorUpdateDisplay(val, valid || list == null);
    return valid || list == null;
}
