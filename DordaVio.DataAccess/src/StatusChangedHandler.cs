/*
 * Event handler signature taking a sender and plain EventArgs, carrying no data.
 */
using System;
namespace DordaVio.DataAccess
{
    public delegate void StatusChangedHandler(object sender, EventArgs e);
}
