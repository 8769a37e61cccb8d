/// <summary>
/// Client side of the LoanCalculation control: refreshes the form data that the callback posts,
/// and draws the schedule or the error that the callback returns into the control's results div.
/// </summary>
var LoanCalculation =
{
    /// ASP.NET's callback script collects the form's values once, at page load; collecting them
    /// again here lets the callback post what the user typed.
    InitRequest: function (id)
    {
        window.__theFormPostData = "";
        window.__theFormPostCollection = new Array();
        window.WebForm_InitCallback();
    },

    /// The result is a JavaScript array literal: a header row, five cells per month and one cell
    /// per year summary row. The context is the control's UniqueID.
    UpdateUI: function (result, context)
    {
        var rows = eval("(" + result + ")");
        var html = "<table class=\"LoanCalculationResults\"><tr><th>" + rows[0].join("</th><th>") + "</th></tr>";
        for (var i = 1; i < rows.length; i++)
        {
            if (rows[i].length == 1)
            {
                html += "<tr class=\"LoanCalculationYear\"><td colspan=\"5\">" + rows[i][0] + "</td></tr>";
            }
            else
            {
                html += "<tr><td>" + rows[i].join("</td><td>") + "</td></tr>";
            }
        }
        document.getElementById(context + "_results").innerHTML = html + "</table>";
    },

    CallbackError: function (message, context)
    {
        document.getElementById(context + "_results").innerHTML = message;
    }
};
