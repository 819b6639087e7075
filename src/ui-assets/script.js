// Management console actions, called from the onclick handlers of the login and settings pages.
var LORLEZO = LORLEZO || {};

LORLEZO.jiwa_addon_connector = {
    ESD_STATUS_SUCCESS: 1,
    COOKIE_NAME: "jiwaa",

    // checks the login form's user name and password with the service, and on success keeps them
    // in the session cookie and opens the settings page
    loginUser: function (event) {
        event.preventDefault();
        var form = $("#login_form");
        var credentials = btoa(unescape(encodeURIComponent(form.find("input[name=user_name]").val() + ":" + form.find("input[name=password]").val())));
        $.ajax({ url: "authenticateUILogin", headers: { "Authorization": "Basic " + credentials }, dataType: "json" })
            .done(function (response) {
                if (response.resultStatus === LORLEZO.jiwa_addon_connector.ESD_STATUS_SUCCESS) {
                    document.cookie = LORLEZO.jiwa_addon_connector.COOKIE_NAME + "=" + credentials + "; path=/";
                    window.location = "settings";
                } else {
                    $("#login_message").text(response.message);
                }
            });
    },

    // posts the settings form and shows the service's answer
    saveSettings: function (event) {
        event.preventDefault();
        $.ajax({ url: "saveUISettings", method: "POST", data: $("#settings_form").serialize(), dataType: "json" })
            .done(function (response) {
                $("#save_message").text(response.message);
            });
    },

    // ends the session and returns to the login page
    logoutUser: function () {
        document.cookie = LORLEZO.jiwa_addon_connector.COOKIE_NAME + "=; path=/; expires=Thu, 01 Jan 1970 00:00:00 GMT";
        window.location = "/ui/login";
    }
};
