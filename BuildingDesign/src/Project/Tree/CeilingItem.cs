/*
 * Represents a room's roof as a ceiling leaf in the project tree. It holds the roof as its tag and
 * is named from the Ceiling resource. It has no semantic, so Item.GetIcon gives it no icon, and it
 * builds no children and ignores tag events. Its empty RegisterTagChanges override keeps the base
 * constructor from subscribing to anything.
 */
using System;
using System.Collections.Generic;
using BuildingDesign.Properties;
using BuildingDesign.Roof;
using BuildingDesign.Room;

namespace BuildingDesign.Project.Tree
    {
    public class CeilingItem : Item, LorsaRa.Common.XML.IDeserializable
        {
        /// <summary>
        /// Used only by the nested Activator, after which Item.Activator.FillProperties restores
        /// the fields.
        /// </summary>
        private CeilingItem()
            {
            }

        public CeilingItem(Item parent, Roof.Roof roof) :
            base(parent, roof, iconName: "Ceiling", isExpanded: false, isEnabled: true, isVisible: true)
            {
            InitName(Resources.Ceiling);
            }

        public override string Semantic
            {
            get
                {
                return null;
                }
            }

        public void OnActivated(LorsaRa.Common.XML.IReader reader)
            {
            }

        protected override IList<Item> CreateChildren()
            {
            return null;
            }

        protected override void OnTagWeakEvent(object sender, EventArgs e)
            {
            }

        protected override void RegisterTagChanges(bool recursive)
            {
            }

        public new class Activator : Item.Activator
            {
            public override object CreateObject(LorsaRa.Common.XML.IDeserializationData data)
                {
                return new CeilingItem();
                }
            }
        }
    }
