/*
 * Entry point: runs the message loop for a new GSMForm until that form closes.
 */
using System;
using System.Windows.Forms;

namespace GroovesharkMobile {
    static class Program {
        [MTAThread]
        static void Main() {
            Application.Run(new GSMForm());
        }
    }
}
