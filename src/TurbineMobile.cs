/*
 * Lets .NET code, mostly an ASP.NET page, drive a native media engine through unsafe pointers to
 * build Flash, PDF or MML media and send it to the browser, save it to a file or return it as
 * bytes. The constructor runs PreInit, which sets the defaults with no engine, and then Init,
 * which creates the engine for the request's folder and pushes those defaults in through the
 * property setters. Methods that pass strings copy each one to unmanaged UTF-16 memory, hand it
 * over as a ushort pointer and free it afterwards; when a call fails, they read lastErrorCode to
 * choose the exception message. Output goes from Generate through GenerateToEngineMemory to
 * FlushMovie, which writes to the HTTP response. Cache, ServeCached and CacheMedia wrap that path
 * with an engine-side cache keyed by a reference string, and IEOptimize answers a content-type
 * probe so that a later Generate on the same request stays silent.
 */
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;
using System;
using System.Drawing;
	
namespace Turbine
{	
	public unsafe partial class TurbineMobile : System.ComponentModel.Component
	{
		/// <summary>
		/// Failure codes read from lastErrorCode after an engine call returns zero or null. Several
		/// names share a value (1 and 2 each carry three), so a code means what the failing call
		/// says it means, and each method's switch checks only the codes that call reports.
		/// </summary>
		const int ERR_BAD_INPUT_PARAMETER = 1;
		const int ERR_COULD_NOT_GET_MEDIA = 1;
		const int ERR_DATASET_NOT_FOUND = 1;
		const int ERR_BAD_FORMAT = 2;
		const int ERR_BAD_MEDIA_FORMAT = 2;
		const int ERR_ERROR = 3;
		const int ERR_OUT_OF_MEMORY = 20;

		/// <summary>
		/// Native engine handle that every method shares. It is null until Init succeeds, and most
		/// members test it first, answering false, 0, null or a cached field instead of calling the
		/// engine.
		/// </summary>
		unsafe TurbineClass *m_turbine;
		/// <summary>
		/// Set on the first pass through Init, so the constructor and OnInit together create the
		/// engine only once.
		/// </summary>
		bool m_alreadyInitialized;
		/// <summary>
		/// When true, FlushMovie adds a Content-length header. PreInit sets it to true.
		/// </summary>
		bool m_isHTTP10;
		bool m_isIE;
		/// <summary>
		/// True only when the user agent is exactly "contype". IEOptimize acts on no other request.
		/// </summary>
		bool m_isIESkipRequest;
		/// <summary>
		/// Set by IEOptimize after it has written the content-type-only reply. From then on
		/// Generate returns false and writes nothing.
		/// </summary>
		bool m_isIESkipped;
		/// <summary>
		/// Family that IEOptimize reports when it is given an empty media type. PreInit sets MML,
		/// which FlushMovie sends as text/html.
		/// </summary>
		int m_isIEForceFamilyType;
		/// <summary>
		/// Folder handed to the engine when it is created: the application base outside a request,
		/// or the requested page's folder during one.
		/// </summary>
		string m_baseDirectory;
		string m_template;
		/// <summary>
		/// The fields from m_width to m_logTo hold the settings while no engine exists. Init pushes
		/// them into the engine, and each matching property setter updates its field as well as the
		/// engine.
		/// </summary>
		int m_width;
		int m_height;
		Color m_color;
		int m_frameRate;
		int m_compress;
		bool m_protect;
		bool m_debug;
		string m_flashVersion;
		string m_pdfVersion;
		string m_log;
		string m_logTo;
		string key;
		string m_pdfPermissions;
		string m_pdfUserPassword;
		string m_pdfOwnerPassword;

		public	VersionClass Version;
		/// <summary>
		/// Var and Variable are two separate VarHash objects. PreInit points the target of both
		/// back at this component.
		/// </summary>
		public  VarHash Var;
		public  VarHash Variable;

		/// <summary>
		/// After construction the engine and its defaults are already in place, so a component
		/// created outside a page can be used at once.
		/// </summary>
		public TurbineMobile()
		{
			PreInit();
			Init();
		}

		/// <summary>
		/// Sends media bytes to the current HTTP response. It answers false, writing nothing, when
		/// there is no HttpContext or Response. Otherwise it copies outSize bytes out of native
		/// memory into a managed array before writing, so pMemory only needs to stay valid until
		/// that copy is made.
		/// </summary>
		bool FlushMovie(int familyType, void* pMemory, int outSize, String expires)
		{
			HttpContext hc;

			hc = HttpContext.Current;
			if( (hc != null) && (hc.Response != null) ) {
				byte[] buf;
				String contentType;
				IntPtr ip;

				// are we in a TurbineMobile user control?			
				if( hc.Response.BufferOutput == true ) {
					// With buffering off, the bytes go out to the client as they are written
					// instead of being held with the page's other output.
					hc.Response.BufferOutput = false;
				}

				// Maps the engine's family number to a MIME type. Any family not listed falls back
				// to text/plain.
				switch( familyType ) {
					case (int)TurbineFamilyType.TurbineFlash:
						contentType = "application/x-shockwave-flash";
						break;

					case (int)TurbineFamilyType.TurbinePDF:
						contentType = "application/pdf";
						break;

					case (int)TurbineFamilyType.TurbineMML:
						contentType = "text/html";
						break;

					default:
						contentType = "text/plain";
						break;
				}

				// Tell the client what type of media they're about to get
				hc.Response.ContentType = contentType;

				// For MSIE, we'll want the browser to cache the media 
				// for a certain period.
				if( expires != null ) {
					// Callers pass a ready-made HTTP date string. Generate and IEOptimize pass
					// null, so ServeCached is the only caller that adds this header.
					hc.Response.AddHeader( "Expires", expires );
				}

				// Tell the browser how much data it should expect to 
				// receive. This avoids "Out of scratch space" error
				// in Internet Explorer.
				if( m_isHTTP10 == true ) {

					// The header carries the byte count about to be written, so an empty reply
					// with outSize 0 sends "0".
					hc.Response.AddHeader( "Content-length", outSize.ToString() );
				}

				buf = new byte[outSize];
				ip = new IntPtr( pMemory );

				// Copies exactly outSize bytes. With outSize 0 nothing is read, which is why
				// IEOptimize can pass the address of a single local byte.
				Marshal.Copy( ip, buf, 0, outSize );

				// Mono's response stream refuses an empty write, as on IE's content-type probe.
				if( outSize > 0 ) {
					hc.Response.BinaryWrite( buf );
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reads an engine variable as an integer flag, where zero means false and any other value
		/// means true. The name's unmanaged copy is freed as soon as the call returns.
		/// </summary>
		bool getVarBool( string name )
		{
			int nvalue;
			IntPtr nameip;

			nameip = Marshal.StringToHGlobalAuto( name );

			nvalue = Functions.TurbineGetVarBool( m_turbine,
				(ushort*)nameip.ToPointer(),
				0 );

			Marshal.FreeHGlobal( nameip );

			if( nvalue == 0 ) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the engine's integer unchanged. Width and Height divide it by the scale factor
		/// to get pixels back.
		/// </summary>
		int getVarInt( string name )
		{
			int nvalue;
			IntPtr nameip;

			nameip = Marshal.StringToHGlobalAuto( name );

			nvalue = Functions.TurbineGetVarInt( m_turbine,
				(ushort*)nameip.ToPointer(),
				0 );

			Marshal.FreeHGlobal( nameip );

			return nvalue;
		}

		/// <summary>
		/// Sets an engine variable as text, and every other set_Var and set_Variable overload ends
		/// up here. Without an engine it does nothing. On failure it frees both copies before
		/// throwing; any code other than the two listed produces an exception without a specific
		/// message.
		/// </summary>
		public void set_Var( string name, string value )
		{
			String error = null;
			IntPtr nameip, valueip;

			if( m_turbine != null ) {
				nameip = Marshal.StringToHGlobalAuto( name );
				valueip = Marshal.StringToHGlobalAuto( value );

				if( Functions.TurbineSetVar( m_turbine,
					(ushort*)nameip.ToPointer(),
					(ushort*)valueip.ToPointer()) == 0 ) {

					switch( m_turbine->lastErrorCode ) {
						case ERR_BAD_INPUT_PARAMETER:
							error = "Variable name is too big";
							break;

						case ERR_OUT_OF_MEMORY:
							error = "Could not set variable";
							break;
					}

					Marshal.FreeHGlobal( nameip );
					Marshal.FreeHGlobal( valueip );
					throw( new System.Exception( error ) );
				}

				Marshal.FreeHGlobal( nameip );
				Marshal.FreeHGlobal( valueip );
			}
		}

		/// <summary>
		/// Stores true as "1" and false as "0". getVarBool reads these back as nonzero and zero.
		/// </summary>
		void set_Var( string name, bool value )
		{
			if( value == true ) {
				set_Var( name, 1 );
			}
			else {
				set_Var( name, 0 );
			}
		}

		/// <summary>
		/// The number text follows the thread culture, which PreInit fixes to en-us, so 2.5 reaches
		/// the engine as "2.5" and not "2,5".
		/// </summary>
		void set_Var( string name, double value )
		{
			set_Var( name, value.ToString() );
		}

		void set_Var( string name, int value )
		{
			set_Var( name, value.ToString() );
		}

		// ====================================================================
		void set_Variable( string name, bool value )
		{
			// The set_Variable overloads are aliases that forward to the set_Var overload of the
			// same value type.
			set_Var( name, value );
		}

		// ====================================================================
		void set_Variable( string name, double value )
		{
			set_Var( name, value );
		}

		// ====================================================================
		void set_Variable( string name, int value )
		{
			set_Var( name, value );
		}

		// ====================================================================
		void set_Variable( string name, string value )
		{
			set_Var( name, value );
		}

		/// <summary>
		/// Calls Init again. After the constructor has run, m_alreadyInitialized makes this call do
		/// nothing.
		/// </summary>
		protected void OnInit( EventArgs e )
		{
			Init();
		}

		/// <summary>
		/// Puts every field back to its default while m_turbine is null. Nothing here touches the
		/// engine; Init pushes these values later.
		/// </summary>
		protected void PreInit()
		{
			Version = new VersionClass();

			m_alreadyInitialized = false;
			m_isHTTP10 = true;
			m_isIE = false;
			m_isIESkipRequest = false;
			m_isIESkipped = false;
			m_turbine = null;
			m_isIEForceFamilyType = TurbineCodeClass.TURBINE_FAMILY_MML;

			// Fixes the current thread's culture to en-us, ignoring user overrides. Every
			// culture-dependent format on this thread is affected, including the number-to-text
			// conversions in set_Var.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us", false);
		
			Var = new VarHash();
			Var.target = this;
			Variable = new VarHash();
			Variable.target = this;

			m_template		= "";
			m_width			= 550;
			m_height		= 400;
			// The color named "White" gives red, green and blue of 255 each. Init sends these as
			// media.color.red, media.color.green and media.color.blue.
			m_color			= System.Drawing.ColorTranslator.FromHtml( "White" );
			m_frameRate		= 12;
			// A default of 1 lies inside the 0 to 9 range that the Compress setter accepts.
			m_compress		= 1;
			m_protect		= true;
			m_debug			= false;
			m_log			= "errors, warnings";
			m_flashVersion	= "4";
			m_pdfVersion	= "2";
			m_logTo			= "media";
			key				= "";
			m_pdfPermissions = "";
			m_pdfUserPassword = "";
			m_pdfOwnerPassword = "";
		}

		/// <summary>
		/// Runs once: creates the engine for the request's folder (the application's outside a
		/// request), so relative paths resolve there, and hands it the defaults that PreInit set.
		/// </summary>
		protected void Init()
		{
			HttpContext hc;
			IntPtr ip;

			// A second call returns here, so the engine is never replaced once it has been
			// created.
			if( m_alreadyInitialized == true ) {
				return;
			}

			m_alreadyInitialized = true;
			// This is the fallback when no request is in progress, for example when the component
			// runs outside a web page.
			m_baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

			hc = HttpContext.Current;
			if( hc != null ) {
				String userAgent = hc.Request.UserAgent;

				// During a request, the requested page's folder replaces the application folder. A
				// page at /charts/a.aspx therefore resolves relative paths inside its charts
				// folder.
				m_baseDirectory = System.IO.Path.GetDirectoryName( hc.Request.PhysicalPath );

				if( userAgent != null ) {
					// IE asks first for the content type of embedded media under this agent.
					m_isIESkipRequest = ( userAgent == "contype" );
					// An agent containing "MSIE" counts as IE, and so does the probe agent itself.
					m_isIE = m_isIESkipRequest || userAgent.IndexOf( "MSIE" ) >= 0;
				}
			}

			ip = Marshal.StringToHGlobalAuto( m_baseDirectory );
			// The engine receives a UTF-16 copy of the folder path, and that copy is freed
			// straight after creation.
			m_turbine = Functions.TurbineNew( (ushort*)ip.ToPointer() );
			Marshal.FreeHGlobal( ip );

			// If creation fails, this throws with m_alreadyInitialized already true. Later Init
			// calls do not retry, and every member then sees no engine.
			if( m_turbine == null ) {
				throw( new System.Exception( "Out of memory" ) );
			}

			// Each default now goes through its property setter. Width and Height are multiplied
			// by the engine's scale factor on the way in.
			Width = m_width;
			Height = m_height;
			// Color has no setter, so its three components are sent as separate integer variables.
			set_Var( "media.color.red", m_color.R );
			set_Var( "media.color.green", m_color.G );
			set_Var( "media.color.blue", m_color.B );
			FrameRate = m_frameRate;
			Compress = m_compress;
			Protect = m_protect;
			Debug = m_debug;
			FlashVersion = m_flashVersion;
			PDFVersion = m_pdfVersion;
			PDFPermissions = m_pdfPermissions;
			PDFUserPassword = m_pdfUserPassword;
			PDFOwnerPassword = m_pdfOwnerPassword;
			Log = m_log;
			LogTo = m_logTo;
		}

		/// <summary>
		/// Compiles a script in the engine. It returns false only when there is no engine; any
		/// compile failure throws, with a separate message for out of memory.
		/// </summary>
		protected bool Script( string script )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr ip;

			ip = Marshal.StringToHGlobalAuto( script );

			if( Functions.TurbineScript( m_turbine,
				(ushort*)ip.ToPointer() ) == 0 ) {
				// The script copy is freed before either throw, so no unmanaged memory is left
				// behind.
				Marshal.FreeHGlobal( ip );

				// Unsuccessful
				if( m_turbine->lastErrorCode == ERR_OUT_OF_MEMORY ) {
					throw( new System.Exception( "Out of memory compiling script" ) );
				}


				throw( new System.Exception( "Script Compilation Error" ) );

			}

			Marshal.FreeHGlobal( ip );

			return true;
		}

		/// <summary>
		/// Builds a single InjectData tag and passes it to Create with no instance. For dataset
		/// "sales" and instance "chart1" the tag is &lt;InjectData dataset='sales'
		/// instance='chart1'/&gt;. The three-argument overload adds id='...' after the instance
		/// attribute.
		/// </summary>
		protected bool InjectData( string dataSetName, string instanceName )
		{
			String mml;

			mml = "<InjectData dataset='" + dataSetName;
			mml += "' instance='" + instanceName + "'/>";

			return Create( mml, null );
		}
		
		protected bool InjectData( string dataSetName, string instanceName, string id )
		{
			String mml;

			mml = "<InjectData dataset='" + dataSetName;
			mml += "' instance='" + instanceName + "' id='" + id + "'/>";

			return Create( mml, null );
		}
		
		/// <summary>
		/// Publishes without a format, array or instance. StringToHGlobalAuto returns IntPtr.Zero
		/// for null, so those three arguments reach the engine as null pointers.
		/// </summary>
		public bool PublishVar( string varNames )
		{
			return PublishVar( varNames, null, null, null );
		}

		protected bool PublishVar( string varNames, string toFormat, string arrayName )
		{
			return PublishVar( varNames, toFormat, arrayName, null );
		}

		/// <summary>
		/// Copies all four strings before the call and frees them on both the success and the
		/// failure path. A failure throws, and codes other than the two listed give no specific
		/// message.
		/// </summary>
		protected bool PublishVar( string varNames, string toFormat, string arrayName, string instanceName )
		{
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr varNamesip, toFormatip, arrayNameip, instanceNameip;

			varNamesip = Marshal.StringToHGlobalAuto( varNames );
			toFormatip = Marshal.StringToHGlobalAuto( toFormat );
			arrayNameip = Marshal.StringToHGlobalAuto( arrayName );
			instanceNameip = Marshal.StringToHGlobalAuto( instanceName );

			if( Functions.TurbinePublishVar( m_turbine, 
				(ushort*)varNamesip.ToPointer(),
				(ushort*)toFormatip.ToPointer(),
				(ushort*)arrayNameip.ToPointer(),
				(ushort*)instanceNameip.ToPointer()) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_OUT_OF_MEMORY:
						error = "Out of memory Publishing variables";
						break;

					case ERR_BAD_FORMAT:
						error = "varNames argument has bad format";
						break;
				}

				Marshal.FreeHGlobal( varNamesip );
				Marshal.FreeHGlobal( toFormatip );
				Marshal.FreeHGlobal( arrayNameip );
				Marshal.FreeHGlobal( instanceNameip );

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( varNamesip );
			Marshal.FreeHGlobal( toFormatip );
			Marshal.FreeHGlobal( arrayNameip );
			Marshal.FreeHGlobal( instanceNameip );

			return true;
		}

		/// <summary>
		/// Works like PublishVar but for a named dataset. Its not-found code shares the value 1
		/// with the other "could not" codes.
		/// </summary>
		protected bool PublishDataSet( string dataSetName )
		{
			return PublishDataSet( dataSetName, null, null, null );
		}

		protected bool PublishDataSet( string dataSetName, string toFormat, string arrayName )
		{
			return PublishDataSet( dataSetName, toFormat, arrayName, null );
		}
		
		protected bool PublishDataSet( string dataSetName, string toFormat,
			string arrayName, string instanceName )
		{
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr ptrds, ptrf, ptra, ptri;

			ptrds = Marshal.StringToHGlobalAuto( dataSetName );
			ptrf = Marshal.StringToHGlobalAuto( toFormat );
			ptra = Marshal.StringToHGlobalAuto( arrayName );
			ptri = Marshal.StringToHGlobalAuto( instanceName );

			if( Functions.TurbinePublishDataSet( m_turbine,
				(ushort*)ptrds.ToPointer(),
				(ushort*)ptrf.ToPointer(),
				(ushort*)ptra.ToPointer(),
				(ushort*)ptri.ToPointer() ) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_OUT_OF_MEMORY:
						error = "Out of memory Publishing DataSet";
						break;

					case ERR_DATASET_NOT_FOUND:
						error = "DataSet not found";
						break;

					case ERR_ERROR:
						error = "Error Publishing DataSet";
						break;
				}

				Marshal.FreeHGlobal( ptrds );
				Marshal.FreeHGlobal( ptrf );
				Marshal.FreeHGlobal( ptra );
				Marshal.FreeHGlobal( ptri );
				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( ptrds );
			Marshal.FreeHGlobal( ptrf );
			Marshal.FreeHGlobal( ptra );
			Marshal.FreeHGlobal( ptri );

			return true;
		}

		/// <summary>
		/// An empty media type leaves the choice of family to the engine, through FamilyType.
		/// </summary>
		public bool GenerateToFile( string filename )
		{
			return GenerateToFile( filename, "" );
		}
			
		/// <summary>
		/// Writes the media to a file. It returns false without an engine and throws on failure;
		/// unlike most mappings here, any code not listed gets a general message.
		/// </summary>
		protected bool GenerateToFile( string filename, string mediaType )
		{
			String error;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr fnip;

			// The family is worked out before the file name is copied, so an exception at this
			// point leaves no unmanaged memory to free.
			int familyType = FamilyType( mediaType );

			fnip = Marshal.StringToHGlobalAuto( filename );
			
			if( Functions.TurbineGenerateToFile( m_turbine,
				(ushort*)fnip.ToPointer(), 
				familyType ) == 0 ) {

				Marshal.FreeHGlobal( fnip );

                switch( m_turbine->lastErrorCode ) {
					case ERR_OUT_OF_MEMORY:
						error = "Out of memory generating media file";
						break;

					case ERR_COULD_NOT_GET_MEDIA:
						error = "Could not save file";
						break;

					default:
						error = "Error generating to file";
						break;
				}

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( fnip );

			return true;
		}

		/// <summary>
		/// Generate("") lets the engine choose the family. GeneratePDF and GenerateFlash pass "pdf"
		/// and "flash" instead.
		/// </summary>
		public bool Generate()
		{
			return Generate("");
		}

		protected bool GeneratePDF()
		{
			return Generate( "pdf" );
		}

		public Array GenerateToMemory()
		{
			return GenerateToMemory( "flash" );
		}

		// ====================================================================
		int FamilyType( string mediaType )
		{
			// Asks the engine which family a media-type string belongs to. Callers compare the
			// result with TurbineFamilyType values and pass it to the generators and to
			// FlushMovie.
			int familyType;
			IntPtr mtip;

			mtip = Marshal.StringToHGlobalAuto( mediaType );

			familyType = Functions.TurbineGetFamilyTypeForMediaType( m_turbine,
				(ushort*)mtip.ToPointer() );

			Marshal.FreeHGlobal( mtip );

			return familyType;
		}

		/// <summary>
		/// Sends the media to the browser; answers false outside a request, without an engine, or
		/// when IEOptimize has skipped this request.
		/// </summary>
		protected bool Generate( string mediaType )
		{
			// Once IEOptimize has answered the probe, nothing more may be written on this request.
			if( m_turbine == null || m_isIESkipped == true ) {
				return false;
			}

			int familyType, outSize;
			void* pMemory;

			familyType = FamilyType( mediaType );
			// The engine fills in outSize. GenerateToEngineMemory throws rather than returning
			// null.
			pMemory = GenerateToEngineMemory( familyType, &outSize );

			// With no request, FlushMovie answers false, so the media is generated but not kept
			// anywhere.
			return FlushMovie( familyType, pMemory, outSize, null );
		}

		/// <summary>
		/// The media as a byte array.
		/// </summary>
		protected Array GenerateToMemory( string mediaType )
		{
			// Returns null only when there is no engine; generation failures throw.
			if( m_turbine == null ) {
				return null;
			}

			int outSize;
			byte[] buf;
			void* pMemory;

			pMemory = GenerateToEngineMemory( FamilyType( mediaType ), &outSize );

			// The copy is taken at once because the engine's buffer stays valid only until its
			// next call.
			buf = new byte[outSize];
			Marshal.Copy( new IntPtr( pMemory ), buf, 0, outSize );

			return buf;
		}

		/// <summary>
		/// The media in the engine's memory, which stays valid until the engine's next call; a
		/// cache arranged by CacheMedia is filled from it.
		/// </summary>
		void* GenerateToEngineMemory( int familyType, int* outSize )
		{
			void* pMemory;

			// The engine writes the size through outSize. A null result signals failure, and the
			// cause is read from lastErrorCode.
			pMemory = Functions.TurbineGenerateToMemory( m_turbine, familyType, outSize );

			if( pMemory == null ) {
				if( m_turbine->lastErrorCode == ERR_OUT_OF_MEMORY ) {
					throw( new System.Exception( "Out of memory generating media" ) );
				}

				throw( new System.Exception( "Error generating media" ) );
			}

			return pMemory;
		}

		/// <summary>
		/// Uses the current request's URL as the cache key and lets the engine choose the family.
		/// </summary>
		public bool Cache( string expires )
		{
			return Cache( expires, "" );
		}

		public bool ServeCached( string reference )
		{
			return ServeCached( reference, "" );
		}

		/// <summary>
		/// Serves the current request's URL from the cache where it is there. Else the media that
		/// this page generates next is cached under that URL, and the answer is false.
		/// </summary>
		protected bool Cache( string expires, string mediaType )
		{
			// Outside a request there is no URL to use as a key, so nothing is served and nothing
			// is arranged.
			HttpContext hc = HttpContext.Current;

			if( hc == null ) {
				return false;
			}

			String reference = hc.Request.Url.ToString();

			if( ServeCached( reference, mediaType ) == true ) {
				return true;
			}

			// Arranges for the next generation to be stored under this URL. The false answer tells
			// the caller to build and send the media now.
			CacheMedia( reference, expires, mediaType );

			return false;
		}

		/// <summary>
		/// Sends the media cached under reference, with its expiry, where it has not expired.
		/// </summary>
		protected bool ServeCached( string reference, string mediaType )
		{
			if( m_turbine == null ) {
				return false;
			}

			int familyType, outSize;
			long expires;
			void* pMemory;
			IntPtr ip;

			// The family only chooses the content type; the cached bytes are looked up by
			// reference alone.
			familyType = FamilyType( mediaType );
			ip = Marshal.StringToHGlobalAuto( reference );

			pMemory = Functions.TurbineGetCached( m_turbine,
				(ushort*)ip.ToPointer(), &outSize, &expires );

			Marshal.FreeHGlobal( ip );

			// A null pointer means there is no usable entry under this reference, and nothing is
			// written.
			if( pMemory == null ) {
				return false;
			}

			// The engine returns the expiry as seconds since the Unix epoch in UTC, and the "R"
			// format writes it as an RFC 1123 HTTP date. For example, 86400 becomes the date one
			// day after the epoch.
			return FlushMovie( familyType, pMemory, outSize,
				new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( expires ).ToString( "R" ) );
		}
		
		public bool CacheMedia( string reference, string expires )
		{
			return CacheMedia( reference, expires, "" );
		}

		/// <summary>
		/// Registers the reference and expiry string with the engine, so the engine stores the next
		/// generation of this family. It returns false without an engine. A badly formed expiry
		/// throws its own message, and every other failure gets a general message.
		/// </summary>
		protected bool CacheMedia( string reference, string expires, string mediaType )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr ptrr, ptre;

			ptrr = Marshal.StringToHGlobalAuto( reference );
			ptre = Marshal.StringToHGlobalAuto( expires );

			int familyType = FamilyType( mediaType );
			
			if( Functions.TurbineOptimize( m_turbine,
				(ushort*)ptrr.ToPointer(),
				(ushort*)ptre.ToPointer(),
				familyType ) == 0 ) {

				Marshal.FreeHGlobal( ptre );
				Marshal.FreeHGlobal( ptrr );

				// Unsuccessful
				if( m_turbine->lastErrorCode == ERR_BAD_FORMAT ) {
					throw( new System.Exception( "The expires parameter has bad format" ) );
				}

				throw( new System.Exception( "Error preparing to cache media" ) );
			}

			Marshal.FreeHGlobal( ptre );
			Marshal.FreeHGlobal( ptrr );

			return true;
		}

		/// <summary>
		/// The CacheMovie overloads do nothing but pass through to CacheMedia.
		/// </summary>
		public bool CacheMovie( string reference, string expires )
		{
			return CacheMovie( reference, expires, "" );
		}

		protected bool CacheMovie( string reference, string expires, string mediaType )
		{
			return CacheMedia( reference, expires, mediaType );
		}

		protected bool IEOptimize()
		{
			return IEOptimize( "" );
		}

		/// <summary>
		/// On IE's content-type probe, sends only the content type of the media (of
		/// m_isIEForceFamilyType when mediaType is ""), with an empty body, and marks the request
		/// skipped so that a later Generate sends nothing.
		/// </summary>
		protected bool IEOptimize( string mediaType )
		{
			// This zero byte only gives FlushMovie a valid address. With a size of 0, none of it
			// is sent.
			byte none = 0;
			int familyType = m_isIEForceFamilyType;

			// Acts only on the "contype" probe. Ordinary requests get false here and go on to
			// Generate.
			if( m_turbine == null || m_isIE == false || m_isIESkipRequest == false ) {
				return false;
			}

			if( mediaType != "" ) {
				familyType = FamilyType( mediaType );
			}

			// m_isIESkipped becomes true only if there was a response to write to.
			m_isIESkipped = FlushMovie( familyType, &none, 0, null );

			return m_isIESkipped;
		}

		/// <summary>
		/// Creates a dataset from a comma-separated list of column names. Any failure throws the
		/// same message, whatever the error code.
		/// </summary>
		protected bool MakeDataSet( string dataSetName, string columns )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr dsip, colip;

			dsip = Marshal.StringToHGlobalAuto( dataSetName );
			colip = Marshal.StringToHGlobalAuto( columns );

			if( Functions.TurbineMakeDataSet( m_turbine,
				(ushort*)dsip.ToPointer(),
				(ushort*)colip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( dsip );
				Marshal.FreeHGlobal( colip );

				throw( new System.Exception( "Columns parameter must be comma-separated" ) );
			}

			Marshal.FreeHGlobal( dsip );
			Marshal.FreeHGlobal( colip );

			return true;
		}

		/// <summary>
		/// Adds one comma-separated row without naming a dataset. DataSetFromDataTable and
		/// DataSetFromDataView call it right after MakeDataSet.
		/// </summary>
		protected bool AddDataSetRow( string dataSetRow )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr drip;

			drip = Marshal.StringToHGlobalAuto( dataSetRow );

			if( Functions.TurbineAddDataSetRow( m_turbine,
				(ushort*)drip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( drip );

				// Failed
				throw( new System.Exception( "DataSetRow parameter must be a comma-separated list of values" ) );
			}

			Marshal.FreeHGlobal( drip );

			return true;
		}

		/// <summary>
		/// rowNumber is cast to uint for the engine, so -1 arrives as 4294967295.
		/// </summary>
		protected bool AddDataSetValue( string dataSetName, string columnName, int rowNumber, string value )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr dnip, cnip, vip;

			dnip = Marshal.StringToHGlobalAuto( dataSetName );
			cnip = Marshal.StringToHGlobalAuto( columnName );
			vip = Marshal.StringToHGlobalAuto( value );

			if( Functions.TurbineAddDataSetValue( m_turbine,
				(ushort*)dnip.ToPointer(),
				(ushort*)cnip.ToPointer(),
				(uint)rowNumber,
				(ushort*)vip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( dnip );
				Marshal.FreeHGlobal( cnip );
				Marshal.FreeHGlobal( vip );

				throw( new System.Exception( "Error setting value" ) );
			}

			Marshal.FreeHGlobal( dnip );
			Marshal.FreeHGlobal( cnip );
			Marshal.FreeHGlobal( vip );

			return true;
		}

		/// <summary>
		/// Fills a named column from a comma-separated list, starting at startRowNumber. That
		/// number goes through the same uint cast as in AddDataSetValue.
		/// </summary>
		protected bool AddDataSetColumn( string dataSetName, string columnName, int startRowNumber, string values )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr dnip, cnip, vip;

			dnip = Marshal.StringToHGlobalAuto( dataSetName );
			cnip = Marshal.StringToHGlobalAuto( columnName );
			vip = Marshal.StringToHGlobalAuto( values );

			if( Functions.TurbineAddDataSetColumn( m_turbine,
				(ushort*)dnip.ToPointer(),
				(ushort*)cnip.ToPointer(),
				(uint)startRowNumber,
				(ushort*)vip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( dnip );
				Marshal.FreeHGlobal( cnip );
				Marshal.FreeHGlobal( vip );

				// Failed
				throw( new System.Exception( "Values parameter must be a comma-separated list of values" ) );
			}

			Marshal.FreeHGlobal( dnip );
			Marshal.FreeHGlobal( cnip );
			Marshal.FreeHGlobal( vip );

			return true;
		}

		/// <summary>
		/// Returns 0 when there is no engine. A negative count from the engine means the dataset
		/// does not exist, and that throws.
		/// </summary>
		protected int GetDataSetColumnCount( string dataSetName )
		{
			if( m_turbine == null ) {
				return 0;
			}

			int colCount;
			IntPtr ptr;

			ptr = Marshal.StringToHGlobalAuto( dataSetName );

			colCount = Functions.TurbineGetDataSetColumnCount( m_turbine,
				(ushort*)ptr.ToPointer() );

			Marshal.FreeHGlobal( ptr );

			if( colCount < 0 ) {
				throw( new System.Exception( "DataSet not found" ) );
			}

			return colCount;
		}

		/// <summary>
		/// Follows the same rules as GetDataSetColumnCount, but for rows.
		/// </summary>
		protected int GetDataSetRowCount( string dataSetName )
		{
			if( m_turbine == null ) {
				return 0;
			}

			int rowCount;
			IntPtr ptr;

			ptr = Marshal.StringToHGlobalAuto( dataSetName );

			rowCount = Functions.TurbineGetDataSetRowCount( m_turbine,
				(ushort*)ptr.ToPointer() );

			Marshal.FreeHGlobal( ptr );

			if( rowCount < 0 ) {
				throw( new System.Exception( "DataSet not found" ) );
			}

			return rowCount;
		}

		// ====================================================================
		protected bool LoadDataSet( String location, String dataSetName,
			String rowTag, String columnTags )
		{
			// Loads an XML dataset from location using the given row and column tags. Codes other
			// than the two listed throw without a specific message.
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr loc, dsn, rt, ct;

			loc = Marshal.StringToHGlobalAuto( location );
			dsn = Marshal.StringToHGlobalAuto( dataSetName );
			rt = Marshal.StringToHGlobalAuto( rowTag );
			ct = Marshal.StringToHGlobalAuto( columnTags );

			if( Functions.TurbineLoadDataSet( m_turbine,
				(ushort*)loc.ToPointer(),
				(ushort*)dsn.ToPointer(),
				(ushort*)rt.ToPointer(),
				(ushort*)ct.ToPointer() ) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_COULD_NOT_GET_MEDIA:
						error = "Could not access DataSet XML file";
						break;

					case ERR_BAD_MEDIA_FORMAT:
						error = "DataSet XML file has bad format";
						break;
				}

				Marshal.FreeHGlobal( loc );
				Marshal.FreeHGlobal( dsn );
				Marshal.FreeHGlobal( rt );
				Marshal.FreeHGlobal( ct );

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( loc );
			Marshal.FreeHGlobal( dsn );
			Marshal.FreeHGlobal( rt );
			Marshal.FreeHGlobal( ct );

			return true;
		}
		
		// ====================================================================
		protected bool LoadDataSet( String location, String dataSetName )
		{
			// The two-argument overload goes to the engine's binary loader and takes no tags.
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr loc, dsn;

			loc = Marshal.StringToHGlobalAuto( location );
			dsn = Marshal.StringToHGlobalAuto( dataSetName );

			if( Functions.TurbineLoadBinaryDataSet( m_turbine,
				(ushort*)loc.ToPointer(),
				(ushort*)dsn.ToPointer() ) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_COULD_NOT_GET_MEDIA:
						error = "Could not access DataSet file";
						break;

					case ERR_BAD_MEDIA_FORMAT:
						error = "DataSet file has bad format";
						break;
				}

				Marshal.FreeHGlobal( loc );
				Marshal.FreeHGlobal( dsn );

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( loc );
			Marshal.FreeHGlobal( dsn );

			return true;
		}

		protected bool LoadDataSetFile( String location, String dataSetName,
			String rowTag, String columnTags )
		{
			// LoadDataSetFile, LoadXMLDataSet and LoadXMLDataSetFile are aliases. The
			// four-argument forms reach the XML loader and the two-argument form reaches the
			// binary loader.
			return LoadDataSet( location, dataSetName, rowTag, columnTags );
		}

		protected bool LoadDataSetFile( String location, String dataSetName )
		{
			return LoadDataSet( location, dataSetName );
		}
				
		// ====================================================================
		protected bool LoadXMLDataSet( String location, String dataSetName,
			String rowTag, String columnTags )
		{
			return LoadDataSet( location, dataSetName, rowTag, columnTags );
		}

		// ====================================================================
		protected bool LoadXMLDataSetFile( String location, String dataSetName,
			String rowTag, String columnTags )
		{
			return LoadXMLDataSet( location, dataSetName, rowTag, columnTags );
		}

		// ====================================================================
		protected bool DataSetFromString( String @string, String dataSetName,
			String rowTag, String columnTags )
		{
			// Builds an XML dataset from text already in memory. It returns false without an
			// engine, and any parse failure throws.
			if( m_turbine == null ) {
				return false;
			}

			IntPtr strp, dsnp, rtp, ctp;

			strp = Marshal.StringToHGlobalAuto( @string );
			dsnp = Marshal.StringToHGlobalAuto( dataSetName );
			rtp = Marshal.StringToHGlobalAuto( rowTag );
			ctp = Marshal.StringToHGlobalAuto( columnTags );

			// This method takes the text first, but the engine takes it last. XMLDataSetFromString
			// accepts the text last and reorders the arguments to match this method.
			if( Functions.TurbineDataSetFromString( m_turbine,
				(ushort*)dsnp.ToPointer(),
				(ushort*)rtp.ToPointer(),
				(ushort*)ctp.ToPointer(),
				(ushort*)strp.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( strp );
				Marshal.FreeHGlobal( dsnp );
				Marshal.FreeHGlobal( rtp );
				Marshal.FreeHGlobal( ctp );

				throw( new System.Exception( "DataSet XML string has bad format" ) );
			}

			Marshal.FreeHGlobal( strp );
			Marshal.FreeHGlobal( dsnp );
			Marshal.FreeHGlobal( rtp );
			Marshal.FreeHGlobal( ctp );

			return true;
		}

		protected bool DataSetFromString( String @string, String dataSetName )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr strp, dsnp;

			strp = Marshal.StringToHGlobalAuto( @string );
			dsnp = Marshal.StringToHGlobalAuto( dataSetName );

			// The binary form takes only the dataset name and the text.
			if( Functions.TurbineBinaryDataSetFromString( m_turbine,
				(ushort*)dsnp.ToPointer(),
				(ushort*)strp.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( strp );
				Marshal.FreeHGlobal( dsnp );

				throw( new System.Exception( "DataSet string has bad format" ) );
			}

			Marshal.FreeHGlobal( strp );
			Marshal.FreeHGlobal( dsnp );

			return true;
		}

		protected bool XMLDataSetFromString( String dataSetName, String rowTag,
			String columnTags, String @string )
		{
			return DataSetFromString( @string, dataSetName, rowTag, columnTags );
		}
		
		// ====================================================================
		protected bool DataSetFromDataTable( System.Data.DataTable dataTable )
		{
			// The table's TableName becomes the dataset name.
			return DataSetFromDataTable( dataTable, dataTable.TableName );
		}

		// ====================================================================
		protected bool DataSetFromDataTable( System.Data.DataTable dataTable, String dataSetName )
		{
			// Turns a DataTable into an engine dataset: the column names form the header, and each
			// table row becomes one engine row. Unlike MakeDataSet and AddDataSetRow, it reports
			// failure by returning false rather than throwing.
			int colNum;
			String column, row, value;
			int rowNum;
			IntPtr dsip, colip, drip;
			
			if( m_turbine == null ) {
				return false;
			}

			// Joins the column names with commas, so columns Id and Name give the header
			// "Id,Name". A table with no columns gives "".
			column = "";
			for( colNum = 0; colNum < dataTable.Columns.Count; colNum++ ) {
				value = dataTable.Columns[colNum].ColumnName;

				if( colNum == 0 ) {
					column += value;
				}
				else {
					column += "," + value;
				}
			}

			dsip = Marshal.StringToHGlobalAuto( dataSetName );
			colip = Marshal.StringToHGlobalAuto( column );
			if( Functions.TurbineMakeDataSet( m_turbine,
				(ushort*)dsip.ToPointer(),
				(ushort*)colip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( dsip );
				Marshal.FreeHGlobal( colip );

				return false;
			}


			// Rows are sent in the table's own order, one engine call per row.
			for( rowNum = 0; rowNum < dataTable.Rows.Count; rowNum++ ) {

				row = "";
				for( colNum = 0; colNum < dataTable.Columns.Count; colNum++ ) {
					// DBNull values become "" through ToString. Other values are formatted under
					// the thread's en-us culture.
					value = dataTable.Rows[rowNum][colNum].ToString();
				
					if( colNum == 0 ) {
						// Each value is wrapped in a pair of 0x1F characters, and the wrapped
						// values are joined by commas. Values "7" and "a,b" give
						// <1F>7<1F>,<1F>a,b<1F>, so a comma inside a value stays between its own
						// pair of markers.
						row += (char)(0x1F) + value + (char)(0x1f);
					}
					else {
						row += "," + (char)(0x1F) + value + (char)(0x1F);
					}
				}
			
				drip = Marshal.StringToHGlobalAuto( row );
				if( Functions.TurbineAddDataSetRow( m_turbine,
					(ushort*)drip.ToPointer() ) == 0 ) {

					// A failed row frees its own copy and the header copies before returning
					// false. Rows added before it remain in the engine.
					Marshal.FreeHGlobal( drip );
					Marshal.FreeHGlobal( dsip );
					Marshal.FreeHGlobal( colip );

					return false;
				}

				Marshal.FreeHGlobal( drip );				
			}

			Marshal.FreeHGlobal( dsip );
			Marshal.FreeHGlobal( colip );

			return true;
		}

		// ====================================================================
		protected bool DataSetFromDataSet( System.Data.DataSet dotNetDataSet )
		{
			// Converts every table into a dataset named after its TableName. Because of the
			// short-circuit, tables after the first failure are not converted at all. A DataSet
			// with no tables returns true.
			int tableNum;
			bool allOK = true;

			for( tableNum = 0; tableNum < dotNetDataSet.Tables.Count; tableNum++ ) {
				if( allOK == true && DataSetFromDataTable( dotNetDataSet.Tables[tableNum] ) == true ) {
					allOK = true;
				}
				else {
					allOK = false;
				}
			}

			return allOK;
		}

		// ====================================================================
		protected bool DataSetFromDataView( System.Data.DataView dataView )
		{
			// The name comes from the view's underlying table.
			return DataSetFromDataView( dataView, dataView.Table.TableName );
		}

		// ====================================================================
		protected bool DataSetFromDataView( System.Data.DataView dataView, String dataSetName )
		{
			// Works the same way as DataSetFromDataTable, but reads its rows through a DataView.
			int colNum;
			String column, row, value;
			int rowNum;
			IntPtr dsip, colip, drip;
			
			if( m_turbine == null ) {
				return false;
			}

			column = "";
			for( colNum = 0; colNum < dataView.Table.Columns.Count; colNum++ ) {
				value = dataView.Table.Columns[colNum].ColumnName;

				if( colNum == 0 ) {
					column += value;
				}
				else {
					column += "," + value;
				}
			}

			dsip = Marshal.StringToHGlobalAuto( dataSetName );
			colip = Marshal.StringToHGlobalAuto( column );
			if( Functions.TurbineMakeDataSet( m_turbine,
				(ushort*)dsip.ToPointer(),
				(ushort*)colip.ToPointer() ) == 0 ) {

				Marshal.FreeHGlobal( dsip );
				Marshal.FreeHGlobal( colip );

				return false;
			}


			// Row count and row indexing go through the view, so its filter and sort decide which
			// rows are sent and in what order. The columns still come from the underlying table.
			for( rowNum = 0; rowNum < dataView.Count; rowNum++ ) {

				row = "";
				for( colNum = 0; colNum < dataView.Table.Columns.Count; colNum++ ) {
					value = dataView[rowNum][colNum].ToString();
				
					if( colNum == 0 ) {
						row += (char)(0x1F) + value + (char)(0x1f);
					}
					else {
						row += "," + (char)(0x1F) + value + (char)(0x1F);
					}
				}
			
				drip = Marshal.StringToHGlobalAuto( row );
				if( Functions.TurbineAddDataSetRow( m_turbine,
					(ushort*)drip.ToPointer() ) == 0 ) {

					Marshal.FreeHGlobal( drip );
					Marshal.FreeHGlobal( dsip );
					Marshal.FreeHGlobal( colip );

					return false;
				}

				Marshal.FreeHGlobal( drip );				
			}

			Marshal.FreeHGlobal( dsip );
			Marshal.FreeHGlobal( colip );

			return true;
		}

		/// <summary>
		/// Reads one value as text. It returns null without an engine, and throws when the engine
		/// has no value for that dataset, column and row.
		/// </summary>
		protected String GetDataSetValue( string dataSetName, string columnName, uint rowNumber )
		{
			if( m_turbine == null ) {
				return null;
			}

			char *value;
			IntPtr dnip, cnip;

			dnip = Marshal.StringToHGlobalAuto( dataSetName );
			cnip = Marshal.StringToHGlobalAuto( columnName );

			value = (char *)Functions.TurbineGetDataSetValue( m_turbine,
				(ushort*)dnip.ToPointer(),
				(ushort*)cnip.ToPointer(),
				rowNumber );

			Marshal.FreeHGlobal( dnip );
			Marshal.FreeHGlobal( cnip );

			if( value == null ) {
				throw( new System.Exception( "Could not retrieve DataSet value" ) );
			}

			// Copies the engine's null-terminated UTF-16 text into a managed string, so the result
			// does not depend on the engine's buffer afterwards.
			return new string( value );
		}

		protected unsafe int Compress
		{
			// With an engine present, the getter reads the engine's value, which may differ from
			// m_compress if the variable was set some other way.
			get {
				if( m_turbine == null ) {
					return( m_compress );
				}

				return( getVarInt( "media.compress" ) );
			}

			set {
				// Values outside 0 to 9 are ignored without an error. Setting 12 leaves both
				// m_compress and the engine unchanged.
				if( value >= 0 && value <= 9 ) {
					m_compress = value;
					set_Var( "media.compress", value );
				}
			}
		}

		[DefaultValueAttribute( "2" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "PDF Version" )] 
		protected unsafe String PDFVersion
		{
			// PDFVersion and the three PDF properties after it return their field without an
			// engine and read the engine's variable when it exists. Their setters write both.
			get {
				if( m_turbine == null ) {
					return( m_pdfVersion );
				}

				return( getVar( "media.pdf.version" ) );
			}

			set {
				m_pdfVersion = value;
				set_Var( "media.pdf.version", value );
			}
		}

		[DescriptionAttribute( "PDF Permissions" )] 
		[CategoryAttribute( "Media" )] 
		protected unsafe String PDFPermissions
		{
			get {
				if( m_turbine == null ) {
					return( m_pdfPermissions );
				}

				return( getVar( "media.pdf.permissions" ) );
			}

			set {
				m_pdfPermissions = value;
				set_Var( "media.pdf.permissions", value );
			}
		}

		[DescriptionAttribute( "PDF User Password" )] 
		[CategoryAttribute( "Media" )] 
		protected unsafe String PDFUserPassword
		{
			get {
				if( m_turbine == null ) {
					return( m_pdfUserPassword );
				}

				return( getVar( "media.pdf.userpassword" ) );
			}

			set {
				m_pdfUserPassword = value;
				set_Var( "media.pdf.userpassword", value );
			}
		}

		[DescriptionAttribute( "PDF Owner Password" )] 
		[CategoryAttribute( "Media" )] 
		protected unsafe String PDFOwnerPassword
		{
			get {
				if( m_turbine == null ) {
					return( m_pdfOwnerPassword );
				}

				return( getVar( "media.pdf.ownerpassword" ) );
			}

			set {
				m_pdfOwnerPassword = value;
				set_Var( "media.pdf.ownerpassword", value );
			}
		}

		[BrowsableAttribute( false )] 
		[DescriptionAttribute( "BaseDirectory Location" )] 
		public String BaseDirectory
		{
			// Set only by Init, so it stays null until Init has run.
			get {
				return( m_baseDirectory );
			}
		}
	

		[DescriptionAttribute( "Fonts used" )] 
		public String FontList
		{
			// Asks the engine for its font list on every read and copies the text into a new
			// string.
			get {
				return new String( (char*)Functions.TurbineGetFontList( m_turbine ) );
			}
		}

		public bool Load( String location )
		{
			return Load( location, null );
		}

		/// <summary>
		/// Loads media or a template, optionally into a named instance. A null instanceName is
		/// passed to the engine as a null pointer. The not-found code gets its own message, and
		/// every other failure gets a general one.
		/// </summary>
		public bool Load( String location, String instanceName )
		{
			if( m_turbine == null ) {
				return false;
			}

			IntPtr locip, insip;

			locip = Marshal.StringToHGlobalAuto( location );

			if( instanceName != null ) {
				insip = Marshal.StringToHGlobalAuto( instanceName );

				if( Functions.TurbineLoad( m_turbine,
						(ushort*)locip.ToPointer(),
						(ushort*)insip.ToPointer() ) == 0 ) {

					// Failed
					Marshal.FreeHGlobal( locip );
					Marshal.FreeHGlobal( insip );

					// Both unmanaged copies are freed before the exception is thrown.
					if( m_turbine->lastErrorCode == ERR_COULD_NOT_GET_MEDIA ) {
						throw( new System.Exception( "Could not access media or template" ) );
					}

					throw( new System.Exception( "Could not load media or template" ) );
				}

				Marshal.FreeHGlobal( insip );
			}
			else {
				if( Functions.TurbineLoad( m_turbine,
						(ushort*)locip.ToPointer(),
						null ) == 0) {
					// Failed
					Marshal.FreeHGlobal( locip );

					if( m_turbine->lastErrorCode == ERR_COULD_NOT_GET_MEDIA ) {
						throw( new System.Exception( "Could not access media or template" ) );
					}

					throw( new System.Exception( "Could not load media or template" ) );
				}
			}

			Marshal.FreeHGlobal( locip );

			return true;
		}

		[BrowsableAttribute( false )] 
		[DefaultValueAttribute( "" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "The Flash or MML template" )] 
		public String Template
		{
			get {
				return( m_template );
			}

			// m_template takes the new value before Load runs, so it keeps that value even if Load
			// throws.
			set {
				m_template = value;
				Load( value );
			}
		}
	
		// ====================================================================
		public bool Include( string location )
		{
			// Adds the content at location to what is already loaded. Codes other than the two
			// listed throw without a specific message.
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr loc;

			loc = Marshal.StringToHGlobalAuto( location );

			if( Functions.TurbineInclude( m_turbine,
				(ushort*)loc.ToPointer() ) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_COULD_NOT_GET_MEDIA:
						error = "Could not access media or template";
						break;

					case ERR_BAD_MEDIA_FORMAT:
						error = "Could not load media or template";
						break;
				}

				Marshal.FreeHGlobal( loc );

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( loc );

			return true;
		}
	
		// ====================================================================
		public bool Create( string mmlTags )
		{
			return Create( mmlTags, null );
		}

		// ====================================================================
		public bool Create( string mmlTags, string instanceName )
		{
			// Sends MML tags to the engine, optionally for a named instance, and returns false
			// when there is no engine.
			if( m_turbine == null ) {
				return false;
			}

			int rc;
			IntPtr mmlip, insip;

			mmlip = Marshal.StringToHGlobalAuto( mmlTags );

			if( instanceName != null ) {
				insip = Marshal.StringToHGlobalAuto( instanceName );
				rc = Functions.TurbineCreate( m_turbine,
					(ushort*)mmlip.ToPointer(),
					(ushort*)insip.ToPointer() );
				Marshal.FreeHGlobal( insip );
			}
			else {
				rc = Functions.TurbineCreate( m_turbine,
					(ushort*)mmlip.ToPointer(),
					null );
			}

			Marshal.FreeHGlobal( mmlip );

			// Out-of-memory is checked in lastErrorCode before rc. Any other failure answers false
			// and does not throw.
			if( m_turbine->lastErrorCode == ERR_OUT_OF_MEMORY ) {
				throw( new System.Exception( "Out of memory" ) );
			}

			if( rc != 0 ) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns null without an engine; otherwise it returns a managed copy of the variable's
		/// text.
		/// </summary>
		public unsafe String getVar( String name )
		{
			char *value;
			IntPtr nameip;

			if( m_turbine == null ) {
				return null;
			}

			nameip = Marshal.StringToHGlobalAuto( name );

			value = (char *)Functions.TurbineGetVar( m_turbine, 
				(ushort*)nameip.ToPointer() );

			Marshal.FreeHGlobal( nameip );

			return new string( value );
		}

		/// <summary>
		/// Loads variables from location. LoadVars and LoadVariableFile forward here. Codes other
		/// than the two listed throw without a specific message.
		/// </summary>
		public bool LoadVar( String location )
		{
			String error = null;

			if( m_turbine == null ) {
				return false;
			}

			IntPtr locip;

			locip = Marshal.StringToHGlobalAuto( location );

			if( Functions.TurbineLoadVar( m_turbine,
				(ushort*)locip.ToPointer() ) == 0 ) {

                switch( m_turbine->lastErrorCode ) {
					case ERR_COULD_NOT_GET_MEDIA:
						error = "Could not access variables file";
						break;

					case ERR_BAD_MEDIA_FORMAT:
						error = "Variables file has bad format";
						break;
				}

				Marshal.FreeHGlobal( locip );

				throw( new System.Exception( error ) );
			}

			Marshal.FreeHGlobal( locip );

			return true;
		}

		public bool LoadVars( String location )
		{
			return LoadVar( location );
		}
		
		public bool LoadVariableFile( String location )
		{
			return LoadVar( location );
		}

		public bool GenerateFlash()
		{
			return Generate( "flash" );
		}

		public bool GenerateHTMLFirst()
		{
			// An empty media type leaves the choice of family to the engine.
			return GenerateHTMLFirst( "" );
		}

		/// <summary>
		/// On the page's own request, sends a page that embeds the media from this page's URL with
		/// turbinemedia=1 added; that request gets the media. MML is generated at once.
		/// </summary>
		protected bool GenerateHTMLFirst( string mediaType )
		{
			HttpContext hc = HttpContext.Current;
			String url;

			// MML is sent at once. So is every request that already carries turbinemedia, and only
			// the parameter's presence is checked, not its value.
			if( m_turbine == null || hc == null || hc.Request.QueryString["turbinemedia"] != null ||
				FamilyType( mediaType ) == (int)TurbineFamilyType.TurbineMML ) {
				return Generate( mediaType );
			}

			url = hc.Request.RawUrl;
			// "/chart.aspx" becomes "/chart.aspx?turbinemedia=1", and "/chart.aspx?id=5" becomes
			// "/chart.aspx?id=5&turbinemedia=1".
			url += ( url.IndexOf( '?' ) < 0 ? "?" : "&" ) + "turbinemedia=1";

			hc.Response.ContentType = "text/html";
			// The URL is attribute-encoded, so & is written as &amp;. Width and Height are in
			// pixels, read through their properties.
			hc.Response.Write( "<html><body><embed src=\"" + HttpUtility.HtmlAttributeEncode( url ) +
				"\" width=\"" + Width + "\" height=\"" + Height + "\"/></body></html>" );

			return true;
		}
	
		[DescriptionAttribute( "Get Configuration Information" )] 
		[BrowsableAttribute( false )] 
		public unsafe String Info
		{
			// Builds a heading, a version line and a notice line, each ending in <br/>, followed
			// by a blank line and then the engine's own information text.
			get {
				StringBuilder sb = new StringBuilder();
				
				sb.AppendFormat( "{0} {1}<br/>\n",
					"Turbine Mobile for .NET",
					"Evaluation" );

				sb.AppendFormat( "Version: {0}<br/>\n",
					"1.0.500" );

				sb.Append( "Copyright 2005, Blue*Pacific Software" );
				sb.Append( "<br/>\n" );
				sb.Append( "<br/>\n" );

				sb.Append( new String( (char *)Functions.TurbineGetInfo( m_turbine ) ) );

				return( sb.ToString() );
			}
		}

		public bool ShowFrame()
		{
			return ShowFrame( 1 );
		}

		/// <summary>
		/// Any count below 1 is raised to 1, so 0 or -3 each show one frame. It returns false only
		/// when there is no engine.
		/// </summary>
		public bool ShowFrame( int numFrames )
		{
			if( m_turbine == null ) {
				return false;
			}

			if( numFrames < 1 ) {
				numFrames = 1;
			}

			Functions.TurbineShowFrame( m_turbine, (uint)numFrames );

			return true;
		}

		[BrowsableAttribute( false )] 
		[DescriptionAttribute( "Current Frame number" )] 
		public unsafe int Frame
		{
			// Reads 0 when there is no engine. The setter casts the value to uint and does nothing
			// when there is no engine.
			get {
				if( m_turbine == null ) {
					return( 0 );
				}

				return( (int)Functions.TurbineGetFrame( m_turbine ) );
			}

			set {
				if( m_turbine != null ) {
					Functions.TurbineGotoFrame( m_turbine, (uint)value );
				}
			}
		}

		/// <summary>
		/// Reset and SystemReset each make one engine call and return false only when there is no
		/// engine.
		/// </summary>
		public bool Reset()
		{
			if( m_turbine == null ) {
				return false;
			}

			Functions.TurbineReset( m_turbine );

			return true;
		}

		public bool SystemReset()
		{
			if( m_turbine == null ) {
				return false;
			}

			Functions.TurbineSystemReset( m_turbine );

			return true;
		}

		// ====================================================================
		[DefaultValueAttribute( "550" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Media Width" )] 
		public unsafe int Width
		{
			// The engine stores the width multiplied by devicePixelToTwipScaleFactor, and this
			// getter divides it back. With a scale of 2.5, a stored 1375 reads as 550.
			get {
				if( m_turbine == null ) {
					return( m_width );
				}

				double scale = m_turbine->devicePixelToTwipScaleFactor;
				int width = getVarInt( "media.width" );

				return( (int)(width / scale) );
			}

			// The scaled value is truncated to an int. With a scale of 2.5, setting 101 stores
			// 252, which reads back as 100.
			set {
				m_width = value;

				if( m_turbine != null ) {
					double scale = m_turbine->devicePixelToTwipScaleFactor;
					set_Var( "media.width", (int)(value * scale) );
				}
			}
		}

        // ====================================================================
		[DefaultValueAttribute( "400" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Media Height" )] 
		public unsafe int Height
		{
			// Uses the same scaling and truncation as Width, applied to media.height.
			get {
				if( m_turbine == null ) {
					return( m_height );
				}

				double scale = m_turbine->devicePixelToTwipScaleFactor;
				int height = getVarInt( "media.height" );

				return( (int)(height / scale) );
			}

			set {
				m_height = value;

				if( m_turbine != null ) {
					double scale = m_turbine->devicePixelToTwipScaleFactor;
					set_Var( "media.height", (int)(value * scale) );
				}
			}
		}
	
		// ====================================================================
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Background Media Color" )] 
		public System.Drawing.Color Color
		{
			// Read-only. With an engine it builds the color from the three integer variables that
			// Init set; without one it returns m_color, which is white by default.
			get {
				Color color = m_color;

				if( m_turbine != null ) {
					color = Color.FromArgb( getVarInt( "media.color.red" ),
						getVarInt( "media.color.green" ),
						getVarInt( "media.color.blue" ) );
				}
				return( color );
			}
		}
	
		// ====================================================================
		[DefaultValueAttribute( "12" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Media Frame Rate" )] 
		public unsafe int FrameRate
		{
			// Returns m_frameRate without an engine. The setter always updates the field, and
			// set_Var skips the engine when there is none.
			get {
				if( m_turbine == null ) {
					return( m_frameRate );
				}

				return( getVarInt( "media.framerate" ) );
			}

			set {
				m_frameRate = value;

				set_Var( "media.framerate", value );
			}
		}

		[BrowsableAttribute( false )] 
		[DescriptionAttribute( "Read-only. Media Number of Frames" )] 
		public unsafe int NumFrames
		{
			// Returns the engine's frame count cast to int.
			get {
				return (int)Functions.TurbineGetFrameCount( m_turbine );
			}
		}

		[DefaultValueAttribute( "true" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Media is Protected from editing?" )] 
		public unsafe bool Protect
		{
			// Protect and Debug are stored as "1" or "0" through set_Var(bool) and read back as
			// nonzero or zero.
			get {
				if( m_turbine == null ) {
					return( m_protect );
				}

				return( getVarBool( "media.protect" ) );
			}

			set {
				m_protect = value;

				set_Var( "media.protect", value );
			}
		}

		[DefaultValueAttribute( "false" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Is Debug activated?" )] 
		public unsafe bool Debug
		{
			get {
				if( m_turbine == null ) {
					return( m_debug );
				}

				return( getVarBool( "media.debug" ) );
			}

			set {
				m_debug = value;

				set_Var( "media.debug", value );
			}
		}

		[DefaultValueAttribute( "4" )] 
		[CategoryAttribute( "Media" )] 
		[DescriptionAttribute( "Flash Version" )] 
		public unsafe String FlashVersion
		{
			// The getter is public but the setter is protected. Init pushes the default "4".
			get {
				if( m_turbine == null ) {
					return( m_flashVersion );
				}

				return( getVar( "media.flash.version" ) );
			}

			protected set {
				m_flashVersion = value;

				set_Var( "media.flash.version", value );
			}
		}

   		// ====================================================================
		[DefaultValueAttribute( "errors, warnings" )] 
		[CategoryAttribute( "System" )] 
		[DescriptionAttribute( "Type of Logging. Valid values are: errors, warnings or info or a combination of any" )] 
		public unsafe string Log
		{
			// Returns m_log without an engine and otherwise reads system.log from the engine. The
			// setter stores it in both places.
			get {
				if( m_turbine == null ) {
					return( m_log );
				}

				return( getVar( "system.log" ) );
			}

			set {
				m_log = value;

				set_Var( "system.log", value );
			}
		}

        // ====================================================================
		[DefaultValueAttribute( "media" )] 
		[CategoryAttribute( "System" )] 
		[DescriptionAttribute( "Place to Log. Valid values are: file or media or a combination of any" )] 
		public unsafe string LogTo
		{
			// Works like Log, using system.logto.
			get {
				if( m_turbine == null ) {
					return( m_logTo );
				}

				return( getVar( "system.logto" ) );
			}

			set {
				m_logTo = value;

				set_Var( "system.logto", value );
			}
		}

		[BrowsableAttribute( false )] 
		[DescriptionAttribute( "Development Key" )] 
		public string Key
		{
			// Only stores and returns the string; none of the engine calls in this class receive
			// it.
			get {
				return( key );
			}

			set {
				key = value;
			}
		}

		// ====================================================================
		public TurbineCodePage FlashCodePage
		{
			// Write-only. Any value other than tmCodePageANSI selects "Shift-JIS".
			set {
				if( value == TurbineCodePage.tmCodePageANSI ) {
					set_Variable( "media.flash.codepage", "ANSI" );
				}
				else {
					set_Variable( "media.flash.codepage", "Shift-JIS" );
				}
			}
		}
	}
}
