/*
 * A COM-visible object that builds one mail message and sends it over SMTP. Recipients,
 * attachments and receipt headers are written straight into the held MailMessage as each Add or
 * Set method is called. Sender, reply-to, subject, body, HTML flag and priority stay in fields and
 * are copied onto the message only inside Send. The SMTP client is built there from the host,
 * port, user, password and SSL fields. Every action method returns false on failure and stores the
 * exception text for Error_Message instead of throwing. Clear disposes the message and restores
 * constructor defaults, so a second mail starts from nothing.
 */
using System;

using System.Runtime.InteropServices; //define and manage managed and unmanged code
using System.Net.Mail; //Microsoft i need this to send the mail


namespace BelteTro
{
    /// <summary>
    /// Via a mail_item class a mail can be set up and delivered
    /// </summary>

        [ClassInterface(ClassInterfaceType.AutoDual)]  //is needed for the COM componenent, reference vc# and not to use it always
        public class mail_item
        {
            //Table for all properties
            private string m_from;
            /// <summary>
            /// Passed unchanged to MailAddress at Send, so unlike From and the recipients it is not
            /// split on a backslash and must be a plain address.
            /// </summary>
            private string m_replyto;
            private string m_subject;
            private string m_body;
            private bool m_htmlbody;
            private string m_Host;
            /// <summary>
            /// Held as a short, so ports above 32767 cannot be stored.
            /// </summary>
            private short m_Port;
            /// <summary>
            /// Read by Send as 0 for Low and 2 for High; every other value, including the default
            /// 1, gives Normal.
            /// </summary>
            private short m_priority;
            private bool m_SSL;
            private string m_user;
            private string m_password;
            /// <summary>
            /// Holds the text of the most recent failure; a later successful call does not reset
            /// it, only construction and Clear do.
            /// </summary>
            private string m_Error;

            //Make the object
            protected MailMessage mailman;

            //define a default constructor of mail_item class
            public mail_item()
            {
                // These defaults must match the reset block in Clear, which repeats them field by
                // field.
                m_from = "";
                m_replyto = "";
                m_subject = "";
                m_body = "";
                m_htmlbody = false;
                m_SSL = false;
                m_Host = "";
                m_Port = 25;
                m_user = "";
                m_password = "";
                m_priority = 1;
                m_Error = "No Error";

                // Created once here and filled incrementally by Attach and the Add_ and Set_
                // methods until Send or Clear.
                mailman = new MailMessage();
            }

            #region Basis_sending_a_mail
            /// <summary>
            /// FROM Opvragen zelf mag de waarde altijd is nodig om te kunnen sturen
            /// </summary>
            public string From
            {
                get { return m_from; }

                set
                {
                    // Stored raw; Send parses it, splitting an "address\display name" value at the
                    // first backslash.
                    m_from = value;
                }
            }

            public string Error_Message
            {
                // Read-only; callers check it after a method returns false.
                get { return m_Error; }

            }



            /// <summary>
            /// ReplyTO
            /// </summary>
            public string ReplyTo
            {
                get { return m_replyto; }

                set
                {
                    m_replyto = value;
                }
            }


            /// <summary>
            /// Subject
            /// </summary>
            public string Subject
            {
                get
                {
                    return m_subject;
                }
                set
                {
                    m_subject = value;
                }
            }


            /// <summary>
            /// Body
            /// </summary>
            public string Body
            {
                get
                {
                    return m_body;
                }

                set
                {
                    m_body = value;
                }
            }


           /// <summary>
            /// HtmlBody
            /// </summary>
            public bool HtmlBody
            {
                get
                {
                    return m_htmlbody;
                }

                set
                {
                    // Copied to IsBodyHtml at Send, so it only affects how the Body text is
                    // labelled, not its content.
                    m_htmlbody = value;
                }
            }
            #endregion
            #region Smpt_prop
            /// <summary>
            /// Host
            /// </summary>
            public string Host
            {
                get
                {
                    return m_Host;
                }

                set
                {
                    // Not checked here; an empty or wrong host only surfaces as a failure when
                    // Send builds the SMTP client.
                    m_Host = value;
                }
            }

            /// <summary>
            /// User
            /// </summary>
            public string User
            {
                get
                {
                    return m_user;
                }

                set
                {
                    m_user = value;
                }
            }



            /// <summary>
            /// PassWord
            /// </summary>
            public string PassWord
            {
                get
                {
                    return m_password;
                }

                set
                {
                    // Kept as a plain string and passed as-is to NetworkCredential at Send.
                    m_password = value;
                }
            }


            /// <summary>
            /// Port
            /// </summary>
            public short Port
            {
                get
                {
                    return m_Port;
                }

                set
                {
                    m_Port = value;
                }
            }

            /// <summary>
            /// Priority
            /// </summary>
            public short Priority
            {
                get
                {
                    return m_priority;
                }

                set
                {
                    // See m_priority for how 0, 2 and other values map to MailPriority.
                    m_priority = value;
                }
            }

            /// <summary>
            /// SSL
            /// </summary>
            public bool SSL
            {
                get
                {
                    return m_SSL;
                }

                set
                {
                    // Copied to EnableSsl on the client at Send.
                    m_SSL = value;
                }
            }
            #endregion


            #region events
            /// <summary>
            /// Attach teh file specified
            /// </summary>
            /// <param name="c_path"> path to the file that sould be added</param>
            /// <returns>false if there is an error</returns>
            public bool Attach (string c_path)
            {
                try
                {
                    // A null, empty or unusable path throws from this constructor and ends in the
                    // catch below.
                    Attachment attached = new Attachment(c_path);
                    // Attachments accumulate across calls and are released with the message when
                    // Clear disposes it.
                    mailman.Attachments.Add(attached);
                }
                catch (Exception myEx)
                {
                    //an error occures
                    m_Error = myEx.Message;
                    return false;
                }
                return true;
            }
            /// <summary>
            /// ClearAll the mail sender is stopped and cleared to use it from the
            /// </summary>
            /// <returns></returns>
            public bool Clear()
            {
                try
                {
                    // Disposing first means that if it throws, none of the fields below are reset
                    // and the old message stays in place.
                    mailman.Dispose(); //stop use of it
                    m_from = "";
                    m_replyto = "";
                    m_subject = "";
                    m_body = "";
                    m_htmlbody = false;
                    m_SSL = false;
                    m_Host = "";
                    m_Port = 25;
                    m_user = "";
                    m_password = "";
                    m_priority = 1;
                    m_Error = "No Error";

                    // A fresh message is required because the disposed one cannot take new
                    // recipients or attachments.
                    mailman = new MailMessage();
                }
                catch (Exception myEx)
                {
                    m_Error = myEx.Message;
                    return false;
                }
                return true;  
            }

            /// <summary>
            /// Add email adres in the format email@topdomain.com\name
            /// </summary>
            /// <param name="c_to"></param>
            /// <returns></returns>
            public bool Add_To(string c_to)
            {
                // An empty string is treated as nothing to add and still returns true; a null
                // argument throws a NullReferenceException out of the method, because this check
                // sits outside the try.
                if (c_to.Length != 0)
                {
                    try
                    {
                        MailAddress adresto;
                        if (c_to.Contains("\\")) //it is not ok related to the sender
                        {
                            int positie = c_to.IndexOf("\\");
                            string email = c_to.Substring(0, positie).Trim();
                            // Only the first backslash splits; any later backslashes stay in the
                            // display name, and a trailing backslash yields an empty display name.
                            string dsp = c_to.Substring(positie + 1, c_to.Length - positie - 1).Trim();
                            adresto = new MailAddress(email, dsp);
                        }
                        else //only pas the mail
                        {
                            // Without a backslash MailAddress parses the whole string, so the
                            // standard "Name <address>" form is also accepted.
                            adresto = new MailAddress(c_to);
                        }
                        //Add the field to the TO:
                        mailman.To.Add(adresto);
                     }
                    catch (Exception myEx)
                    {
                        // An invalid address makes MailAddress throw a FormatException; its
                        // message is kept and nothing is added to To.
                        m_Error = myEx.Message;
                        return false;
                    }
                }
                return true;
            }


            /// <summary>
            /// Add email adres in the format email@topdomain.com\name
            /// </summary>
            /// <param name="c_cc"></param>
            /// <returns></returns>
            public bool Add_CC(string c_cc)
            {
                // Same parsing and empty/null handling as Add_To, but the address goes to the CC
                // list.
                if (c_cc.Length != 0)
                {
                    try
                    {
                        MailAddress adresto;
                        if (c_cc.Contains("\\")) //it is not ok related to the sender
                        {
                            int positie = c_cc.IndexOf("\\");
                            string email = c_cc.Substring(0, positie).Trim();
                            string dsp = c_cc.Substring(positie + 1, c_cc.Length - positie - 1).Trim();
                            adresto = new MailAddress(email, dsp);
                        }
                        else //only pas the mail
                        {
                            adresto = new MailAddress(c_cc);
                        }

                        //Add the CC:
                        mailman.CC.Add(adresto);

                    }
                    catch (Exception myEx)
                    {
                        m_Error = myEx.Message;
                        return false;
                    }
                }
                return true;
            }


            /// <summary>
            /// Add email adres in the format email@topdomain.com\name
            /// </summary>
            /// <param name="c_bcc"></param>
            /// <returns></returns>
            public bool Add_BCC(string c_bcc)
            {
                // Same parsing and empty/null handling as Add_To, but the address goes to the
                // hidden BCC list.
                if (c_bcc.Length != 0)
                {
                    try
                    {
                        MailAddress adresto;
                        if (c_bcc.Contains("\\")) //it is not ok related to the sender
                        {
                            int positie = c_bcc.IndexOf("\\");
                            string email = c_bcc.Substring(0, positie).Trim();
                            string dsp = c_bcc.Substring(positie + 1, c_bcc.Length - positie - 1).Trim();
                            adresto = new MailAddress(email, dsp);
                        }
                        else //only pas the mail
                        {
                            adresto = new MailAddress(c_bcc);
                        }
                        //Add the BCC:
                        mailman.Bcc.Add(adresto);

                    }
                    catch (Exception myEx)
                    {
                        m_Error = myEx.Message;
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Add the email adress wich should receive the receipt
            /// </summary>
            /// <param name="c_bcc"></param>
            /// <returns></returns>
            public bool Set_ReceiveReceipt(string c_bcc)
            {
                // The length check is inside the try here, so a null argument is caught and
                // returns false instead of throwing.
                try
                {
                    if (c_bcc.Length != 0)
                    {
                        // The value is written as a raw header and is not parsed or validated as a
                        // mail address.
                        mailman.Headers.Add("Disposition-Notification-To", c_bcc);
                    }
                }
                catch (Exception myEx)
                {
                    m_Error = myEx.Message;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Same handling as Set_ReceiveReceipt but writes the Read-Receipt-To header; an empty
            /// value adds nothing and returns true.
            /// </summary>
            public bool Set_ReadReceipt(string c_bcc)
            {
                try
                {
                    if (c_bcc.Length != 0)
                    {
                        mailman.Headers.Add("Read-Receipt-To", c_bcc);
                    }
                }
                catch (Exception myEx)
                {
                    m_Error = myEx.Message;
                    return false;
                }
                return true;
            }


            /// <summary>
            /// This Method will "Send" the mapil message filled in memory
            /// </summary>
            /// <returns></returns>
            public bool Send()
            {
                try
                {
                    // If From is empty, the message keeps whatever sender it already has from an
                    // earlier Send on the same message.
                    if (m_from.Length != 0)
                    {
                        MailAddress afrom;
                        if (m_from.Contains("\\")) //Is already filled in
                        {
                            int position = m_from.IndexOf("\\");
                            string email = m_from.Substring(0, position).Trim();
                            string dsp = m_from.Substring(position + 1, m_from.Length - position - 1).Trim();
                            afrom = new MailAddress(email, dsp);
                        }
                        else
                        {
                            afrom = new MailAddress(m_from);
                        }
                        mailman.From = afrom;

                    }

                    // These are reassigned on every Send, so property changes made between two
                    // sends of the same message take effect.
                    mailman.Subject = m_subject;
                    mailman.Body = m_body;
                    mailman.IsBodyHtml = m_htmlbody;

                    if (m_replyto.Length != 0)
                    {
                        // Skipped when empty so that no reply address is set on the message.
                        mailman.ReplyTo = new MailAddress(m_replyto);
                    }

                    // Normal is set first as the fallback, and the two checks below override it.
                    // For example, Priority 2 gives High, 0 gives Low, and 1 or 7 stays Normal.
                    mailman.Priority = MailPriority.Normal;
                    if (m_priority == 0)
                    {
                        mailman.Priority = MailPriority.Low;
                    }

                    if (m_priority == 2)
                    {
                        mailman.Priority = MailPriority.High;
                    }


                    // A new client is created for each send and disposed by the using block, so no
                    // connection is kept between calls.
                    using (SmtpClient SMTP = new SmtpClient(m_Host, m_Port))
                    {
                        // Credentials are always attached, even when user and password are still
                        // the empty defaults.
                        SMTP.Credentials = new System.Net.NetworkCredential(m_user, m_password);
                        SMTP.EnableSsl = m_SSL;
                        // Send blocks until the server accepts or rejects the message; an
                        // SmtpException or a missing-sender error lands in the catch below.
                        SMTP.Send(mailman);
                    }

                    



                }
                catch (Exception myEx)
                {
                    // Only the outermost exception message is kept; details in inner exceptions
                    // are not stored.
                    m_Error = myEx.Message;
                    return false;
                }
                // Success leaves the message, its recipients and its attachments in place, so
                // calling Send again resends them unless Clear is called first.
                return true;
            }
            #endregion
        }
    }
