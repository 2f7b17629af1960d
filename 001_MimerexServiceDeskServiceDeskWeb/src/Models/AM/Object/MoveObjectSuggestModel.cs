/*
 * Carries one suggested target for moving an object: its id, name, optional image id, path, Cores
 * text and whether it is a computer.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class MoveObjectSuggestModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int? ImgId { get; set; }

        public string Path { get; set; }

        public string Cores { get; set; }
        public bool IsComputer { get; set; }
    }
}
