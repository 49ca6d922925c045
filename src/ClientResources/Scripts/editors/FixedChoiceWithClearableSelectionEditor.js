/*
 * The add-on's editor for the connected data source property: lists the choices handed to it as
 * selections (items with text and value); its value is the chosen value, and Reset clears it to "".
 */
define([
    "dojo/_base/declare",
    "dijit/_WidgetBase",
    "dijit/_TemplatedMixin",
    "dijit/_WidgetsInTemplateMixin",
    "dijit/form/Select",
    "dijit/form/Button"
], function (declare, _WidgetBase, _TemplatedMixin, _WidgetsInTemplateMixin) {
    return declare([_WidgetBase, _TemplatedMixin, _WidgetsInTemplateMixin], {
        templateString:
            "<div>" +
            "<select data-dojo-type='dijit/form/Select' data-dojo-attach-point='choice' data-dojo-attach-event='onChange: _onChoice'></select>" +
            "<button type='button' data-dojo-type='dijit/form/Button' data-dojo-attach-point='resetButton' data-dojo-attach-event='onClick: _onReset'>Reset</button>" +
            "</div>",

        selections: [],
        value: "",

        postCreate: function () {
            this.inherited(arguments);
            // A blank first choice shows the cleared value; a select shows its first choice for a value it lacks.
            this.choice.addOption([{ label: "&#160;", value: "" }].concat(this.selections.map(function (selection) {
                return { label: selection.text, value: selection.value };
            })));
            this.choice.set("value", this.value, false);
        },

        _setValueAttr: function (value) {
            this._set("value", value);
            this.choice.set("value", value, false);
        },

        _onChoice: function (value) {
            this._set("value", value);
            this.onChange(value);
        },

        _onReset: function () {
            this.set("value", "");
            this.onChange("");
        },

        onChange: function (value) {
        }
    });
});
