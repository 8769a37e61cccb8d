// Runs the control's client script against the smallest stand-in for the document.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const vm = require("node:vm");

test("UpdateUI draws the schedule and CallbackError shows the message in the control's results", () =>
{
    const results = { innerHTML: "" };
    const context = { document: { getElementById: (id) => (id == "Loan_results" ? results : null) } };
    vm.runInNewContext(fs.readFileSync(__dirname + "/../src/LoanCalculation.js", "utf8"), context);

    context.LoanCalculation.UpdateUI("[['Month','Total Payment','Interest Rate Payment','Loan Payment','Loan Outstanding Balance'],"
        + "['1','1066.19','120','946.19','11054'],['Year 1, repayed 100%']]", "Loan");
    assert.strictEqual(results.innerHTML, "<table class=\"LoanCalculationResults\">"
        + "<tr><th>Month</th><th>Total Payment</th><th>Interest Rate Payment</th><th>Loan Payment</th><th>Loan Outstanding Balance</th></tr>"
        + "<tr><td>1</td><td>1066.19</td><td>120</td><td>946.19</td><td>11054</td></tr>"
        + "<tr class=\"LoanCalculationYear\"><td colspan=\"5\">Year 1, repayed 100%</td></tr></table>");

    context.LoanCalculation.CallbackError("Input data exceeds allowed boundaries", "Loan");
    assert.strictEqual(results.innerHTML, "Input data exceeds allowed boundaries");
});
