/*
 * Runs a Windows Forms message loop on an STA thread for AgentContext.
 */
using System;
using System.Windows.Forms;

namespace TalsaNia;

static class Program {
  [STAThread]
  static void Main() => Application.Run(new AgentContext());
}
