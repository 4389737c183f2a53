<%@ Page Language="C#" %>
<script runat="server">
	// The page's media: a class of its own reaches TurbineMobile's protected members.
	class Media : Turbine.TurbineMobile
	{
		public bool Probe() { return IEOptimize( "flash" ); }
		public bool PluginPageFirst() { return GenerateHTMLFirst( "flash" ); }
	}

	void Page_Load( object sender, EventArgs e )
	{
		Media media = new Media();

		if( media.Probe() ) {
			return;
		}

		media.Template = "hello.mml";
		media.Var["name"] = Request.QueryString["name"] ?? "World";

		if( Request.QueryString["html"] != null ) {
			media.PluginPageFirst();
		}
		else {
			media.Generate();
		}
	}
</script>
