/*
 * Wraps a plate view model as a list that bindings can walk row by row. The constructor takes a
 * one-time snapshot: one MyRowWellViewModel per element of the plate, in enumeration order. Items
 * the plate gains later are not added here.
 */
using System.Collections.Generic;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls {
    public class MyPlateViewModel:List<MyRowWellViewModel>{

        public PlateViewModel PlateViewModel { get; private set; }
        public MyPlateViewModel(PlateViewModel pv) {
            this.PlateViewModel = pv;
            foreach (var c in pv)
            {
                Add(new MyRowWellViewModel(c));
            }
        }

        public ExperimentViewModel ExperimentViewModel {
            get { return this.PlateViewModel.ExperimentViewModel; }
        }

    }
}
