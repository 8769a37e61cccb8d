using System.Web.UI;

// The control's client script and stylesheet, served through WebResource.axd.
[assembly: WebResource("LoanCalculationControl.LoanCalculation.js", "text/javascript")]
[assembly: WebResource("LoanCalculationControl.LoanCalculation.css", "text/css")]
