using System;

namespace BelteTro.Example
{
    /// <summary>
    /// Stands in for a COM caller: fills one mail_item from the arguments and sends it.
    /// Usage: host port from to subject body [file...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: host port from to subject body [file...]");
                return 2;
            }

            mail_item mail = new mail_item();
            mail.Host = args[0];
            mail.Port = short.Parse(args[1]);
            mail.From = args[2];
            mail.Subject = args[4];
            mail.Body = args[5];
            bool ok = mail.Add_To(args[3]);
            for (int i = 6; ok && i < args.Length; i++)
            {
                ok = mail.Attach(args[i]);
            }

            if (ok && mail.Send())
            {
                Console.WriteLine("Mail sent to " + args[3]);
                return 0;
            }
            Console.Error.WriteLine(mail.Error_Message);
            return 1;
        }
    }
}
