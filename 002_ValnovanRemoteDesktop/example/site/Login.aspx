<%@ Page Language="C#" %>
<%-- Forms sign-in against the users of Web.config: POST user and password; the cookie it sets signs the user in. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
    if (Request.HttpMethod == "POST")
    {
        if (FormsAuthentication.Authenticate(Request.Form["user"], Request.Form["password"]))
        {
            FormsAuthentication.SetAuthCookie(Request.Form["user"], false);
            Response.Write("Signed in.");
        }
        else
        {
            Response.StatusCode = 401;
            Response.Write("Wrong user or password.");
        }
        Response.End();
    }
}
</script>
<html><body><form method="post">User <input name="user" /> Password <input name="password" type="password" /> <input type="submit" value="Sign in" /></form></body></html>
