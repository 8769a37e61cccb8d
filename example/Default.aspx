<%@ Page Language="C#" %>
<%@ Register Assembly="LoanCalculationControl" Namespace="LoanCalculationControl" TagPrefix="lc" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Loan calculation</title>
</head>
<body>
    <form runat="server">
        <lc:LoanCalculation ID="DefaultLoan" runat="server" />
        <lc:LoanCalculation ID="OwnLoan" runat="server" LBL_LOAN="Amount:" LBL_RATE="Rate (%):" LBL_LEN="Years:"
            LBL_CACL="Show schedule" COL_MONTH="No." COL_BAL="Balance" />
    </form>
</body>
</html>
