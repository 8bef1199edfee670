/*
 * Sends one templated e-mail by assembling it from an XML message file plus caller-supplied
 * values. Send first builds a per-thread token dictionary from built-in defaults, the current web
 * request, a configuration section and the caller's name/value pairs. GetXMLMessage then loads the
 * message with the requested id and adds schema-declared element defaults to that dictionary.
 * ReplaceTokens rewrites the message's elements in place, and Send turns the result into a
 * MailMessage sent via SmtpClient. The dictionary lives in a thread-static field, so
 * SetupAllTokens must run before the other two on the same thread, and every failure surfaces as
 * ObneRexException.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Linq;
using System.Net.Mail;
using System.Configuration;
using System.Collections.Specialized;
using System.Web;

namespace ObneRex
{
	/// <summary>
	/// Raised by Send when a message cannot be found or read, when an attachment cannot be added,
	/// or when the SMTP send fails.
	/// </summary>
	public class ObneRexException : System.ApplicationException
	{		
		public ObneRexException() { }
        public ObneRexException(string message) : base(message) { }
        public ObneRexException(string message, System.Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// Carries one template's parts as live XElements so token substitution can edit them in place
	/// before their text is read; when err_msg is non-empty the lookup failed and the other members
	/// are left unset.
	/// </summary>
	public class eMessage
	{
		private string msg_err;
		private XElement msg_subj;
		private XElement msg_body;
		private XElement msg_to;
		private XElement msg_from;
		private XElement msg_cc;
		private XElement msg_bcc;
		private XElement msg_attach;
		private XElement msg_replyto;
		
		private string msg_notify;
		private string msg_priority;
		private string msg_format;
		
		public string err_msg { get {return(this.msg_err);} set {this.msg_err = value;} }
		public XElement subject { get {return(this.msg_subj);} set {this.msg_subj = value;} }
		public XElement body { get {return(this.msg_body);} set {this.msg_body = value;} }
		public XElement send_to { get {return(this.msg_to);} set {this.msg_to = value;} }
		public XElement sent_from { get {return(this.msg_from);} set {this.msg_from = value;} }
		public XElement cc { get {return(this.msg_cc);} set {this.msg_cc = value;} }
		public XElement bcc { get {return(this.msg_bcc);} set {this.msg_bcc = value;} }
		public XElement attachments { get {return(this.msg_attach);} set {this.msg_attach = value;} }
		public XElement reply_to { get {return(this.msg_replyto);} set {this.msg_replyto = value;} }
		public string notify { get {return(this.msg_notify);} set {this.msg_notify = value;} }
		public string priority { get {return(this.msg_priority);} set {this.msg_priority = value;} }
		public string format { get {return(this.msg_format);} set {this.msg_format = value;} }
	}

    /// <summary>
    /// Public class MsgModule: send one eMessage request assembled from 1) XML schema file; and 2) perhaps other variable strings, send by caller
    /// </summary>
	/// 
	// How to use the MsgModule: 
	/*	try 
	 *  {
	 * 		MsgModule.Send(EMailTo,...,"msg_id",...);
	 *  } catch (ObneRex.ObneRexException SYLETOMsgExp) 
	 *  {
	 * 		// Handle the error
	 * 		Control.Text = SYLETOMsgExp.Message.ToString();
	 *  }
	*/
    public class MsgModule
	{
		/// <summary>
		/// The placeholder is filled with String.Replace rather than string.Format, so the tag
		/// templates below produce text such as "&lt;name&gt;", "&lt;name/&gt;" and "&lt;/name&gt;"
		/// for unrecognised elements.
		/// </summary>
		private const string param_sub = "{0}";
		private const string tkn_start = "<" + param_sub + ">";
		private const string tkn_empty = "<" + param_sub + "/>";
		private const string tkn_end = "</" + param_sub + ">";

		/// <summary>
		/// Matched against the local name of each root attribute, so the namespace prefix of the
		/// schema-location attribute does not matter.
		/// </summary>
		private const string schema_location_tkn = "noNamespaceSchemaLocation";
        // message
		private const string tkn_message = "message";
		private const string tkn_message_id = "id";
		private const string tkn_subject = "subject";
		private const string tkn_body = "body";
		private const string tkn_to = "to";
		private const string tkn_from = "from";
		private const string tkn_cc = "cc";
		private const string tkn_bcc = "bcc";
		private const string tkn_attachments = "attachments";
		private const string tkn_reply_to = "reply-to";
        // Additional message attributess
		private const string tkn_notify = "notify";
		private const string tkn_priority = "priority";
		private const string tkn_format = "format";
		private const string tkn_plain_format = "text/plain";
		private const string tkn_html_format = "text/html";
		private const string tkn_priority_high = "high";
		private const string tkn_priority_normal = "normal";
		private const string tkn_priority_low = "low";
		private const string tkn_notify_success = "onsuccess";
		private const string tkn_notify_fail = "onfail";
		private const string tkn_notify_delay = "ondelay";
		private const string tkn_notify_never = "never";
		private const string tkn_notify_none = "none";
        // EMail Body
		private const string tkn_date = "Date";
		private const string tkn_time = "Time";
		/// <summary>
		/// The Date and Time tokens hold .NET date/time format strings, not values; the actual time
		/// is formatted only during substitution.
		/// </summary>
		private const string default_date_format_str = "d MMM yyyy";
		private const string default_time_format_str = "h:mmtt";
		private const string tkn_website_url = "WebsiteURL";
		private const string tkn_website_domain = "WebsiteDomain";
		private const string send_enabled_key = "send_emails";
        // tokens section
		private const string token_section_name = "TokenSettings";
        // template path settings
		private const string msg_templ_path_key = "msg_template_path";
		private const string msg_templ_file_key = "msg_template_file";
		private const string path_delim = "/";
		private const string default_msg_filename = "MsgXML.xml";
        // error messages
		private const string err_prefix = "Message with id='" + param_sub + "' ";
		private const string err_suffix = " This message was not sent";
		private const string err_nonexist = "does not exist.";
		private const string err_illformed = "is incorrectly formed";
		private const string err_empty = "has no content (body).";
		private const string err_attachment = "unable to attach file '" + param_sub + "'.";
		/// <summary>
		/// Built by constant concatenation, so the subject text contains the literal token name;
		/// Send assigns it directly and never passes it through token substitution.
		/// </summary>
		private const string default_subject = "Notification from " + tkn_website_domain;
		
		/// <summary>
		/// Each thread sees its own dictionary, which is null on a new thread until SetupAllTokens
		/// assigns it; lookups in a ListDictionary are linear.
		/// </summary>
		[ThreadStatic] private static ListDictionary all_tokens;
		/// <summary>
		/// Returns without sending unless the send_emails app setting is exactly "ON", which is a
		/// case-sensitive comparison.
		/// </summary>
		public static void Send(string send_to, string msg_id, params string [] extra_token_pairs)
        {
            // get enabled/disabled status from config file			
			if (ConfigurationManager.AppSettings[send_enabled_key] != "ON") return;

			// based on message xml file, assemble one eMessage request for e-mail sending
			//		fill in token variables defined in gloabl scope "this.alltokens"
			// 		use the all tokens and default tokens to replace/update coming emessage requests
			SetupAllTokens(extra_token_pairs);
			
			// GetXMLMessage reports problems through err_msg instead of throwing, so the check
			// below is what stops a bad or missing template.
			eMessage msg = GetXMLMessage(msg_id);
			// msg found, and is formatted correctly
            if (msg.err_msg != null && msg.err_msg.Length > 0)
            {
				// there is error in eMessage request, throw exception message
                throw new ObneRexException(msg.err_msg);
            }

			char[] sep = {',',' ',';','\n','\r', '\t'};
			
			// Must run before any .Value is read below, because Value concatenates descendant
			// text, which includes the substituted tokens.
			ReplaceTokens(msg);
						
			MailMessage EMail = new MailMessage();
			// The value is lower-cased before the comparison, so a null format or anything other
			// than text/html produces a plain-text body.
			switch (msg.format == null ? "" : msg.format.ToLower()) 
			{
				case tkn_html_format:
					EMail.IsBodyHtml = true;
					break;
				default: EMail.IsBodyHtml = false;
					break;
			}
			switch (msg.priority == null ? "" : msg.priority.ToLower())
			{
				case tkn_priority_high:
					EMail.Priority = MailPriority.High;
					break;
				case tkn_priority_normal:
					EMail.Priority = MailPriority.Normal;
					break;
				case tkn_priority_low:
					EMail.Priority = MailPriority.Low;
					break;
				default: EMail.Priority = MailPriority.Normal;
					break;
			}
			// Unknown or missing notify values fall back to DeliveryNotificationOptions.None, the
			// same result as an explicit "none".
			switch (msg.notify == null ? "" : msg.notify.ToLower())
			{
				case tkn_notify_success:
					EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess;
					break;
				case tkn_notify_fail:
					EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
					break;
				case tkn_notify_delay:
					EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.Delay;
					break;
				case tkn_notify_never:
					EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.Never;
					break;
				case tkn_notify_none:
					EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.None;
					break;
				default: EMail.DeliveryNotificationOptions = DeliveryNotificationOptions.None;
					break;
			}
			// Value joins all descendant text, so unrecognised elements that were rebuilt as
			// "<tag>…</tag>" text appear in the subject or body as literal markup.
			EMail.Subject = (msg.subject == null ? default_subject : msg.subject.Value.Trim());
			EMail.Body = (msg.body == null ? "" : msg.body.Value.Trim());

			// With no caller address, the sender set on MailMessage at construction is used; the
			// template's from element is applied only further down, so it cannot serve here.
			if (send_to.Length > 0) EMail.To.Add(send_to);
			else EMail.To.Add(EMail.From.Address);
						
			// Template addresses are added alongside the caller's address rather than replacing
			// it.
			if (msg.send_to != null && msg.send_to.Value.Trim().Length > 0)
			{
				foreach (string s in msg.send_to.Value.Trim().Split(sep, StringSplitOptions.RemoveEmptyEntries))
				{
					EMail.To.Add(s.Trim());
				}
			}
			if (msg.cc != null && msg.cc.Value.Trim().Length > 0)
			{
				foreach (string s in msg.cc.Value.Trim().Split(sep, StringSplitOptions.RemoveEmptyEntries))
				{
					EMail.CC.Add(s.Trim());
				}
			}
			if (msg.bcc != null && msg.bcc.Value.Trim().Length > 0)
			{
				foreach (string s in msg.bcc.Value.Trim().Split(sep, StringSplitOptions.RemoveEmptyEntries))
				{
					EMail.Bcc.Add(s.Trim());
				}
			}
			if (msg.reply_to != null && msg.reply_to.Value.Trim().Length > 0)
			{
				// The whole trimmed value is parsed as one address, so a reply-to list is not
				// split here.
				EMail.ReplyTo = new MailAddress(msg.reply_to.Value.Trim());
			}
			if (msg.sent_from != null && msg.sent_from.Value.Trim().Length > 0)
			{
				EMail.From = new MailAddress(msg.sent_from.Value.Trim()); 
			}
			
			// create and add attachments
			if (msg.attachments != null && msg.attachments.Value.Trim().Length > 0)
			{
				// Each file name is resolved under the application root; any failure is rethrown
				// as ObneRexException naming that file, and the original exception is discarded.
				foreach (string filename in msg.attachments.Value.Split(sep, StringSplitOptions.RemoveEmptyEntries))
				{
					try
					{
						EMail.Attachments.Add(
							new Attachment(GetFilePath(filename.Trim())));
					}
					catch 
					{
						throw new ObneRexException(err_prefix.Replace(param_sub,msg_id) 
							+ err_attachment.Replace(param_sub,filename.Trim()) + err_suffix);
					}
				}
			}
			// Adds a view built from the final body, with a media type that matches IsBodyHtml, in
			// addition to the Body set above.
			EMail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(EMail.Body, null, EMail.IsBodyHtml ? tkn_html_format : tkn_plain_format));

			// finally: try to send the e-mail request
			try 
            {
				// The parameterless SmtpClient takes its host and port from configuration; any
				// send failure is wrapped with the original as the inner exception.
				SmtpClient client = new SmtpClient();
				client.Send(EMail);				
			} 
			catch (System.Exception ExpSMTP)
			{				
				throw new ObneRexException("Send eMail error", ExpSMTP);
			}
		}

		/// <summary>
		/// Precedence runs from built-ins, to config section values, to caller pairs, with later
		/// ones overwriting earlier ones. For example, pairs {"OrderNo","42"} map OrderNo to "42".
		/// An odd number of arguments makes the last read go past the end of the array, which
		/// throws.
		/// </summary>
		private static void SetupAllTokens(params string [] extra_token_pairs)
		{
			all_tokens = new ListDictionary();
			all_tokens.Add(tkn_date, default_date_format_str);
			all_tokens.Add(tkn_time, default_time_format_str);
			// Outside an HTTP request the WebsiteURL and WebsiteDomain tokens are never added, so
			// elements with those names are left as literal markup text.
			if (HttpContext.Current != null)
			{
				all_tokens.Add(tkn_website_url, HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority));
				all_tokens.Add(tkn_website_domain, HttpContext.Current.Request.Url.Host);
			}

			// The cast assumes the section handler yields a NameValueCollection; GetValues(k)[0]
			// keeps only the first value of a repeated key.
			NameValueCollection tkn_defaults = (NameValueCollection)ConfigurationManager.GetSection(token_section_name);
			if (tkn_defaults != null)
			{
				for (int k=0; k < tkn_defaults.Count; k++)
					if (all_tokens[tkn_defaults.GetKey(k)] == null) 
						all_tokens.Add(tkn_defaults.GetKey(k),tkn_defaults.GetValues(k)[0]);
					else all_tokens[tkn_defaults.GetKey(k)] = tkn_defaults.GetValues(k)[0];
			}

			for (int n=0; n < extra_token_pairs.Count(); n+=2)
			{
				if (all_tokens[extra_token_pairs[n]] == null) 
					 all_tokens.Add(extra_token_pairs[n],extra_token_pairs[n+1]);
				else all_tokens[extra_token_pairs[n]] = extra_token_pairs[n+1];
			}
		}

        // from MsgXML.xml returns XElement (i.e., eMessage obj) based on msg_id
		// e.g.,msg_id = "invoice_submitted_notification"
		private static eMessage GetXMLMessage(string msg_id)
		{
			// get path and filename for the message XML file from default config 
			//			1) msg_templ_path_key or use root path as default
			// 			2) msg_templ_file_key or use path+"/MsgXML.xml" as default
			string msg_path = ConfigurationManager.AppSettings[msg_templ_path_key];
			// Defaults the folder to "/" and then forces a trailing delimiter; for example,
			// "~/App_Data" becomes "~/App_Data/", which is joined with "MsgXML.xml" when no file
			// name is configured.
			if (msg_path == null) msg_path = path_delim;
			if (!msg_path.EndsWith(path_delim)) msg_path = msg_path + path_delim;
			string msg_filename = ConfigurationManager.AppSettings[msg_templ_file_key];
			if (msg_filename == null) msg_filename = default_msg_filename;

			try
			{
				// loads ..Components\MsgXML.xml
				XDocument MsgXMLDoc = XDocument.Load(GetFilePath(msg_path + msg_filename));
				
				// check referred schema file location, get one simple token defaults from this schema
				var nodes = 
					from attrib in MsgXMLDoc.Root.Attributes() 
					where attrib.Name.LocalName == schema_location_tkn 
					select attrib.Value;
				string refSchemaFile = nodes.FirstOrDefault();
				if (refSchemaFile != null)
				{
					XmlSchemaSet xSchemaSet = new XmlSchemaSet();
					// The schema path is resolved relative to the same folder as the message file.
					xSchemaSet.Add(null, GetFilePath(msg_path + refSchemaFile));
					xSchemaSet.Compile();
					foreach (System.Collections.DictionaryEntry globalelement in xSchemaSet.GlobalElements)
					{
						XmlSchemaElement schemaelement = (XmlSchemaElement) globalelement.Value;
						string schemaelementname = ((System.Xml.XmlQualifiedName)globalelement.Key).Name;
						// Each global element except the root, whose type's ToString does not
						// contain "Simple", becomes a token. With no default it is replaced by an
						// empty string, and a schema default overwrites any caller or
						// configuration value of the same name.
						if (schemaelementname != MsgXMLDoc.Root.Name.LocalName 
							&& !schemaelement.ElementSchemaType.ToString().Contains("Simple"))
						{				
							if (all_tokens[schemaelementname] == null) all_tokens.Add(schemaelementname,"");
							if (schemaelement.DefaultValue != null)	all_tokens[schemaelementname] = schemaelement.DefaultValue;
							// for Date and Time element, check format attributes, set it to default if there is no customized one					
							if ((schemaelementname == tkn_date) || (schemaelementname == tkn_time))
							{
								// For Date and Time, a default on the schema's format attribute
								// replaces the token's format string.
								XmlSchemaComplexType complextype = (XmlSchemaComplexType)schemaelement.ElementSchemaType;
								for (int i = 0; i < complextype.Attributes.Count; i++)
								{
									XmlSchemaAttribute attribute = (XmlSchemaAttribute)complextype.Attributes[i];
									if (attribute.Name == tkn_format && attribute.DefaultValue != null)
										all_tokens[schemaelementname] = attribute.DefaultValue;
								}
							}	
						}
					}
				}

				// xmlns:ns # qualified name of local name, e.g., {ns}message
				// get XML namespace of current MsgXMLDoc
				string msgXInamespace = "{" + MsgXMLDoc.Root.Name.NamespaceName + "}";

				// do the following queries and element casting
				var msgXdescendents = MsgXMLDoc.Descendants(msgXInamespace + tkn_message);
				// A message with no id attribute matches every requested id, so such a message
				// together with the requested one gives two matches and fails the single-match
				// test below.
				var msgXMessages =
					from message in msgXdescendents
					where ((message.Attribute(tkn_message_id) == null) || (message.Attribute(tkn_message_id).Value == msg_id))
					select new { subject = message.Element(msgXInamespace + tkn_subject),
								 body = message.Element(msgXInamespace + tkn_body),
								 send_to = message.Element(msgXInamespace + tkn_to),
								 sent_from = message.Element(msgXInamespace + tkn_from),
								 cc = message.Element(msgXInamespace + tkn_cc),
								 bcc = message.Element(msgXInamespace + tkn_bcc),
								 attachments = message.Element(msgXInamespace + tkn_attachments),
								 reply_to = message.Element(msgXInamespace + tkn_reply_to),
								 notify = message.Attribute(tkn_notify) == null ? null : message.Attribute(tkn_notify).Value,
								 priority = message.Attribute(tkn_priority) == null ? null : message.Attribute(tkn_priority).Value,
								 format = message.Attribute(tkn_format) == null ? null : message.Attribute(tkn_format).Value};
				// Success needs exactly one match and a body containing either non-blank text or
				// child elements; each First() re-runs the query but returns the same XElement
				// instances.
				if ((msgXMessages.Count() == 1) && (msgXMessages.First().body != null)
					&& ((msgXMessages.First().body.Value.Trim().Length > 0) || (msgXMessages.First().body.HasElements)))
				{
					return new eMessage {err_msg = null,
						subject = msgXMessages.First().subject,
						body = msgXMessages.First().body,
						send_to = msgXMessages.First().send_to,
						sent_from = msgXMessages.First().sent_from,
						cc = msgXMessages.First().cc,
						bcc = msgXMessages.First().bcc,
						attachments = msgXMessages.First().attachments,
						reply_to = msgXMessages.First().reply_to,
						notify = msgXMessages.First().notify,
						priority = msgXMessages.First().priority,
						format = msgXMessages.First().format };
				}
				else
				{
					eMessage msg = new eMessage();
					msg.err_msg = err_prefix.Replace(param_sub,msg_id);
					// With more than one match and a non-empty body, no reason is appended, so the
					// message is just the prefix followed by the suffix.
					if (msgXMessages.Count() == 0) msg.err_msg += err_nonexist;
					else if ((msgXMessages.First().body == null) || (msgXMessages.First().body.Value.Trim().Length == 0)) 
						msg.err_msg += err_empty;
					msg.err_msg += err_suffix;
					return msg;
				}
			}
			catch (System.Exception ExpXML)
			{
				eMessage msg = new eMessage();
				// Every exception raised while loading the file or compiling the schema, as well
				// as any later step in this method, is reported as a malformed message with the
				// exception text appended.
				msg.err_msg = err_prefix.Replace(param_sub,msg_id) + err_illformed + "..." + ExpXML.Message + err_suffix;
				return msg;
			}
		}
		
		/// <summary>
		/// Needs all_tokens to be set on the calling thread; null elements are skipped by the
		/// helper.
		/// </summary>
		public static void ReplaceTokens(eMessage msg)
		{	
			ReplaceTokensInElement(msg.subject);
			ReplaceTokensInElement(msg.body);
			ReplaceTokensInElement(msg.send_to);
			ReplaceTokensInElement(msg.sent_from);
			ReplaceTokensInElement(msg.cc);
			ReplaceTokensInElement(msg.bcc);
			ReplaceTokensInElement(msg.attachments);
			ReplaceTokensInElement(msg.reply_to);
		}
		// replaces tokens in ~template*.xml files (i.e., those enclosed in <> classical brackets)
		// search the xml file for elements (i.e., body>xays>body>xdays>dear>name), see whether
		// i.e., name in xml file is same as those in all_tokens defined in SetupAllTokens()
		private static void ReplaceTokensInElement(XElement parent_element)
		{	
			if (parent_element!=null)
			{
				// Reverse buffers the child nodes before the loop starts, so rewriting each
				// child's content does not disturb the enumeration.
				var elements = 
					from childnode in parent_element.Nodes().Reverse()
					where childnode.NodeType == XmlNodeType.Element select childnode;
                string tkn;
                foreach (XElement tkn_element in elements)
				{
                    tkn = tkn_element.Name.LocalName;                    
					if (all_tokens.Contains(tkn)) 
					{
                        // token is for date-time format, set the value; e.g. date = "d MMM yyyy"
                        if (tkn == tkn_date || tkn == tkn_time) 
                        {
                            // The element's own format attribute wins over the token's format
                            // string; for example, "h:mmtt" gives the hour without a leading zero,
                            // the minutes and an AM/PM designator.
                            DateTime today = DateTime.Now;
                            tkn_element.SetValue(today.ToString(tkn_element.Attribute(tkn_format) != null ?
                                tkn_element.Attribute(tkn_format).Value : all_tokens[tkn].ToString()));
                        }
                        else tkn_element.SetValue(all_tokens[tkn]); //otherwise, scanning all tokens from defaults -> config tokens -> req tokens
					} else {
						// Nested tokens are resolved first, then the element's content is replaced
						// by text that reproduces its tag. For example, <b>Hi <OrderNo/></b> with
						// OrderNo="42" ends up holding the text "<b>Hi 42</b>". The element's
						// attributes are not carried into that text.
						if (tkn_element.HasElements) ReplaceTokensInElement(tkn_element);
						if (tkn_element.IsEmpty) tkn_element.SetValue(tkn_empty.Replace(param_sub,tkn));
						else tkn_element.SetValue(tkn_start.Replace(param_sub,tkn) + tkn_element.Value + tkn_end.Replace(param_sub,tkn));
					}
				}
			}

		}
		
		private static string GetFilePath(string filename)
		{
			// Removes every "~/" in the name and prepends the ASP.NET application's physical root,
			// so it depends on running under HttpRuntime.
			return HttpRuntime.AppDomainAppPath + filename.Replace("~/","");
		}
	}
}
