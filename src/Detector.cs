/*
 * Finds straight streaks in an astronomical image and turns each one into a list of capsule-shaped
 * mask segments with measured widths. The public entry point opens the image, bins it into a
 * preview, and removes a blurred background. It then estimates noise, masks stars, keeps elongated
 * bright components, votes them into a Hough transform and refines each peak into a track.
 * Accepted tracks are split into visible sections, mapped back to full resolution and measured
 * across their width. A fixed chain of later passes mutates the shared Analysis.Trails list in
 * order: it drops stellar spikes, bridges gaps, prunes unsupported groups, recovers faint ridges
 * and evens out widths. Coordinates switch between binned preview pixels and original pixels
 * through MapToOriginal and its inverse, (x+.5)/bin-.5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DNTrailCleaner {
 public static class Detector {
  /// <summary>
  /// Checks for cancellation before the file is opened, opens the image through ImageFiles.Open and
  /// hands it to the internal overload with the worker count from AnalysisThreads.ImageWorkers.
  /// </summary>
  public static Analysis Analyze(string path,Settings settings,CancellationToken token){
   token.ThrowIfCancellationRequested();
   return Analyze(ImageFiles.Open(path,token,true),settings,token,AnalysisThreads.ImageWorkers);
  }
  /// <summary>
  /// Runs the pixel analysis and the image hash, one after the other or side by side. The pixel
  /// work gets options built from Math.Max(1,workers-1), so workers=4 yields options built with 3,
  /// and the hash runs beside it.
  /// </summary>
  internal static Analysis Analyze(FitsImage fits,Settings settings,CancellationToken token,int workers){
   var options=AnalysisThreads.Options(token,Math.Max(1,workers-1));
   // With one worker or none, the analysis and the hash run in order, with a cancellation check
   // after each one, so a cancelled run does not return an analysis whose Hash is missing.
   if(workers<=1){
    var analysis=AnalyzePixels(fits,settings,options);
    token.ThrowIfCancellationRequested();
    analysis.Hash=fits.Hash();
    token.ThrowIfCancellationRequested();
    return analysis;
   }
   // The two tasks share only the read-only FitsImage. Each writes its own local variable, and the
   // two results are joined only after Parallel.Invoke returns.
   Analysis result=null; string hash=null;
   try{
    Parallel.Invoke(AnalysisThreads.Options(token,2),
     ()=>result=AnalyzePixels(fits,settings,options),
     ()=>hash=fits.Hash());
   }catch(AggregateException e){
    // When only one task failed, its own exception is rethrown with its original stack trace, so
    // callers see the underlying exception type rather than an AggregateException. When both tasks
    // failed, the aggregate is rethrown unchanged.
    if(e.InnerExceptions.Count==1)
     System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
    throw;
   }
   // Parallel.Invoke returns only when both delegates finished without throwing, so result has
   // been assigned at this point.
   result.Hash=hash;
   return result;
  }
  /// <summary>
  /// Builds the Analysis for one image. It bins the pixels, subtracts the background and estimates
  /// noise, then finds and masks stars. After that it detects lines, turns each accepted line into
  /// full-resolution mask segments, and runs the later passes in a fixed order, because each pass
  /// reads the Trails left by the one before.
  /// </summary>
  private static Analysis AnalyzePixels(FitsImage fits,Settings settings,ParallelOptions options){
   var token=options.CancellationToken;
   var analysis=new Analysis{Width=fits.Width,Height=fits.Height,FlipPreviewRows=fits.FlipPreviewRows};
   // BinImage fills PreviewWidth, PreviewHeight and Bin through out parameters. All the detection
   // work before MapToOriginal runs in these binned preview pixels.
   analysis.Preview=fits.BinImage(out analysis.PreviewWidth,out analysis.PreviewHeight,out analysis.Bin,options);
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight;
   // The clone lets Preview keep its original values, including non-finite ones, while work is
   // filled and has its background removed. The median of the fill value is estimated from every
   // 23rd pixel.
   var work=(float[])analysis.Preview.Clone(); var sample=new List<float>();
   for(int i=0;i<work.Length;i+=23)
    if(FitsImage.Finite(work[i]))sample.Add(work[i]);
   // A preview of 700 pixels gives at most 31 samples (indices 0 to 690 in steps of 23), so it is
   // rejected here even if every pixel is finite.
   if(sample.Count<32) throw new System.IO.IOException("Bild enthält zu wenige gültige Pixel.");
   // Non-finite pixels are replaced with the sampled median so that they do not spread NaN through
   // the box blur sums.
   double fill=Median(sample.ToArray());
   for(int i=0;i<work.Length;i++)
    if(!FitsImage.Finite(work[i])) work[i]=(float)fill;
   var tmp=new float[work.Length]; var back=new float[work.Length];
   // Three passes of a radius-7 (15-pixel) box blur give a smooth background in back. Later passes
   // may read and write the same array, because BoxBlur finishes its whole horizontal pass into
   // tmp before it writes result.
   BoxBlur(work,tmp,back,w,h,7,options);
   for(int pass=1;pass<3;pass++) BoxBlur(back,tmp,back,w,h,7,options);
   // work now holds the background-subtracted residual, and every later threshold on work is
   // relative to this residual.
   for(int i=0;i<work.Length;i++) work[i]-=back[i];
   // The array length is the ceiling of work.Length/23, so the last index read, (length-1)*23,
   // always stays inside work.
   var noiseSample=new float[(work.Length+22)/23];
   for(int i=0;i<noiseSample.Length;i++) noiseSample[i]=work[i*23];
   double med=Median(noiseSample);
   for(int i=0;i<noiseSample.Length;i++) noiseSample[i]=(float)Math.Abs(noiseSample[i]-med);
   // The median absolute deviation times 1.4826 is the standard robust estimate of a Gaussian
   // sigma. Because it is a median, bright stars and trails barely change it.
   double noise=Median(noiseSample)*1.4826; analysis.Noise=noise;
   // A residual with effectively zero spread gives no usable thresholds, so the analysis returns
   // with Noise set and no trails.
   if(noise<1e-20) return analysis;
   List<StarSource> starSources; GuidingShape guiding;
   // StarRegions returns the star mask in preview coordinates, together with the bright star
   // sources and the stacked-PSF guiding shape that the later passes reuse.
   var star=StarRegions(work,w,h,noise,options,out starSources,out guiding);
   // The threshold is taken relative to the residual median med. Pixels that were non-finite in
   // Preview are excluded even though work was filled there.
   var mask=new bool[w*h]; double threshold=med+noise*settings.Threshold;
   for(int i=0;i<mask.Length;i++) mask[i]=work[i]>threshold && FitsImage.Finite(analysis.Preview[i]);
   // LinearComponents clears the mask as it flood-fills. It returns only pixels of components that
   // are elongated enough, each tagged with its component's normal direction.
   var points=LinearComponents(mask,w,h,settings,token);
   // Fewer than 26 candidate pixels cannot support a line, so the Hough transform is skipped and
   // no primary trails are found.
   var peaks=points.Count>=26?Hough(points,w,h,options):new List<Peak>();
   var trails=new List<Trail>();
   // remaining starts as every candidate pixel. Each accepted track removes its pixels from it, so
   // later Hough peaks for the same line no longer refine onto them.
   var remaining=new List<Point>(points);
   foreach(var peak in peaks){
    token.ThrowIfCancellationRequested();
    // MinLength is in original pixels and is divided by Bin here, because Refine measures span in
    // preview pixels.
    var track=Refine(remaining,peak,w,h,(double)settings.MinLength/analysis.Bin);
    if(track==null||!ValidateProfile(work,w,h,track,noise,settings,star)) continue;
    // The trails list holds preview-coordinate copies, so SameTrack compares like with like
    // against tracks accepted earlier in this loop.
    if(trails.Any(old=>SameTrack(old,track))) continue;
    var sections=VisibleSections(work,w,h,track,remaining,noise,settings,star,token);
    if(sections.Count==0) continue;
    // A section at least 700 original pixels long marks the whole track as a stable ridge. That
    // flag lets MeasureOriginalProfile subtract a fitted local pedestal.
    track.StableRidge=sections.Any(s=>AxisLength(s)*analysis.Bin>=700);
    // Nearby fragments are searched for only when the track already shows at least two visible
    // sections.
    if(sections.Count>=2) sections.AddRange(NearbySections(work,w,h,track,sections,noise,settings,star,starSources,analysis.Bin,token));
    // The copy is taken before MapToOriginal changes track in place, so duplicate checks stay in
    // preview coordinates. Segments is cleared so the copy carries no masks.
    var best=track.Clone(); best.Segments=null; trails.Add(best);
    double dx=track.X2-track.X1,dy=track.Y2-track.Y1,len=Math.Sqrt(dx*dx+dy*dy);
    // Removes points whose perpendicular distance to the track, given by the cross product divided
    // by length, is under 3.5 preview pixels.
    remaining.RemoveAll(p=>Math.Abs((p.X-track.X1)*dy-(p.Y-track.Y1)*dx)/len<3.5);
    // The track and then each section are converted to original pixels before AdaptiveMasks
    // measures them on the unbinned data.
    MapToOriginal(track,analysis.Bin); track.VisibleSections=sections.Count; track.Segments=new List<Trail>();
    foreach(var part in sections){
     MapToOriginal(part,analysis.Bin);
     track.Segments.AddRange(AdaptiveMasks(fits,part,noise*analysis.Bin,analysis.Bin,settings,star,w,h,token,track.StableRidge));
    }
    // Each section yields at least one mask part, and sections is non-empty here, so Max always
    // has segments to read.
    track.Radius=track.Segments.Max(s=>s.Radius);
    analysis.Trails.Add(track);
    // Primary detection stops after 48 accepted trails. The later recovery passes can still add
    // more.
    if(analysis.Trails.Count>=48) break;
   }
   // Trails are in original coordinates now, so IsStellarSpike gets Bin to map them back onto the
   // preview star sources. The passes below mutate Trails in sequence and must keep this order.
   analysis.Trails.RemoveAll(t=>IsStellarSpike(t,starSources,work,w,h,analysis.Bin,noise));
   RepairVisibleGaps(fits,analysis,work,star,starSources,settings,token);
   KeepSupportedGeometry(analysis,work,star,starSources,settings,token);
   // At sensitivity 5 and above, faint continuous lines are recovered. The support filter then
   // runs a second time so the new tracks are judged alongside the old ones.
   if(settings.Sensitivity>=5){
    RecoverFaintContinuous(fits,analysis,work,star,starSources,noise,med,settings,options);
    KeepSupportedGeometry(analysis,work,star,starSources,settings,token);
   }
   // End and weak-ridge completion apply only when trails are not extended to the frame edges,
   // because Extend discards the segment masks at the end anyway.
   if(!settings.Extend){
    CompleteNarrowEnds(fits,analysis,work,star,settings,token);
    if(settings.Sensitivity>=5)
     CompleteWeakRidges(fits,analysis,star,settings,token);
   }
   StabilizeWidths(analysis,settings,token);
   // Colour-mosaic images and monochrome images use separate ridge searches, because the mono
   // search can reject ridges that follow the guiding elongation of the stacked PSF.
   if(settings.Sensitivity>=5) {
    if(fits.HasBayerMosaic)
     RecoverMosaicRidges(fits,analysis,work,star,starSources,settings,options);
    else
     RecoverMonoRidges(fits,analysis,work,star,starSources,guiding,settings,options);
   }
   // In extend mode each trail becomes a single line clipped to the full frame, and its
   // per-segment masks are dropped.
   if(settings.Extend)
    foreach(var t in analysis.Trails){ t.Segments=null; t.VisibleSections=1; Extend(t,analysis.Width,analysis.Height); }
   return analysis;
  }
  /// <summary>
  /// Produces candidate line seeds from straight-line sums over strips of the residual, in both
  /// orientations and both directions. The seeds are returned best score first. The sort is
  /// deferred, but every strip has been projected before this method returns.
  /// </summary>
  private static IEnumerable<RidgeSeed> FindRidgeSeeds(Analysis analysis,float[] image,bool[] stars,int stripeSize,double threshold,ParallelOptions options){
   var token=options.CancellationToken;
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight;
   var normalized=new float[image.Length];
   // Star pixels and non-finite pixels stay 0. Other pixels are clipped to the range -2.5 to 3.5
   // noise units, so one bright pixel cannot dominate a line sum.
   for(int i=0;i<image.Length;i++)
    if(!stars[i] && FitsImage.Finite(analysis.Preview[i]))
     normalized[i]=(float)Math.Max(-2.5,Math.Min(3.5,image[i]/analysis.Noise));
   var strips=new List<RidgeStrip>();
   // Pass 0 runs strips across the image rows and pass 1 runs them across the columns (Transpose).
   // A reversed copy of each strip catches lines that drift the opposite way.
   for(int d=0;d<2;d++){
    bool transpose=d!=0; int primary=transpose?w:h;
    for(int start=0;start<primary;start+=stripeSize){
     strips.Add(new RidgeStrip{Transpose=transpose,Start=start});
     strips.Add(new RidgeStrip{Transpose=transpose,Reverse=true,Start=start});
    }
   }
   var peaks=new RidgeSeed[strips.Count][];
   // Each strip writes only its own slot of peaks, so the parallel projections share no mutable
   // state.
   Parallel.For(0,strips.Count,options,k=>
    peaks[k]=ProjectRidgeStrip(normalized,w,h,strips[k],stripeSize,threshold,token));
   return peaks.SelectMany(p=>p).OrderByDescending(p=>p.Score);
  }
  /// <summary>
  /// Recovers faint straight ridges on colour-mosaic images from projection seeds. It splits each
  /// refined seed into flights of 24-pixel preview windows with steady contrast. A flight is added
  /// as a trail only when it covers new ground, is not an edge or an irregular ridge, and passes
  /// the sensor-ridge test at full resolution.
  /// </summary>
  private static void RecoverMosaicRidges(FitsImage fits,Analysis analysis,float[] image,bool[] stars,List<StarSource> sources,Settings settings,ParallelOptions options){
   var token=options.CancellationToken;
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight,bin=analysis.Bin;
   if(Math.Max(w,h)<64) return;
   double noise=analysis.Noise,conservatism=settings.Conservatism;
   // covered holds the mask parts that already exist and grows as ridges are added, so later seeds
   // cannot claim the same pixels twice.
   var covered=analysis.Trails.SelectMany(t=>t.MaskParts).ToList();
   var added=new List<Trail>();
   foreach(var seed in FindRidgeSeeds(analysis,image,stars,256,4+1.2*conservatism,options)){
    token.ThrowIfCancellationRequested();
    var proposed=new Trail{X1=seed.X,Y1=seed.Y,X2=seed.X+seed.Dx,Y2=seed.Y+seed.Dy};
    double proposedLength=AxisLength(proposed);
    // A seed is skipped when a ridge added earlier, in preview coordinates, lies along it and is
    // at least as long.
    if(added.Any(t=>SectionOverlap(t,proposed,1.6)&&AxisLength(t)>=proposedLength)) continue;
    var refined=RefineRidgeSeed(image,stars,w,h,noise,seed,3.7+1.6*conservatism);
    if(refined==null) continue;
    double length=AxisLength(refined); double ux=(refined.X2-refined.X1)/length,uy=(refined.Y2-refined.Y1)/length;
    const double segment=24;
    // Window positions run four windows beyond each end of the refined seed, so a flight can
    // extend past where the seed stopped.
    int windows=(int)Math.Ceiling(length/segment);
    var segments=new List<Trail>(); double minContrast=1.2+.7*conservatism;
    int quietCount=0,flightStart=0,lastFlight=-1; double contrastSum=0;
    // A flight is a run of windows whose contrast is at least minContrast. Two quiet windows in a
    // row end it, so a single weak window is bridged.
    for(int position=-4;position<=windows+4;position++){
     double first=position*segment;
     double contrast=RidgeContrast(image,stars,w,h,noise,refined.X1+ux*first,refined.Y1+uy*first,ux,uy,24,24);
     if(contrast>=minContrast){
      if(lastFlight<flightStart)flightStart=position;
      lastFlight=position;quietCount=0;contrastSum+=contrast;
     }else quietCount++;
     // Evaluation happens only once two quiet windows have accumulated, or at the last position,
     // which flushes an open flight.
     if(quietCount<2&&position<windows+4)continue;
     // With conservatism 0, a flight of 9 windows each at contrast 2 scores 18/√9=6, which passes
     // the 4.6 requirement. Its length is 216×bin original pixels, which must still reach
     // MinLength.
     if(lastFlight>=flightStart&&(lastFlight-flightStart+1)*(double)segment*bin>=settings.MinLength
      && contrastSum/Math.Sqrt(lastFlight-flightStart+1)>=4.6+1.8*conservatism
      && lastFlight>=0 && flightStart<windows){
      double section0=flightStart*(double)segment,section1=(lastFlight+1)*(double)segment;
      var flight=new Trail{X1=refined.X1+ux*section0,Y1=refined.Y1+uy*section0,
                   X2=refined.X1+ux*section1,Y2=refined.Y1+uy*section1};
      // The flight is still in preview coordinates here, so IsStellarSpike is given bin 1.
      if(!IsStellarSpike(flight,sources,image,w,h,1,noise)) segments.Add(flight);
     }
     flightStart=0;lastFlight=-1;contrastSum=0;
    }
    foreach(var candidate in segments){
     var original=candidate.Clone(); MapToOriginal(original,bin);
     if(!RidgeAddsCoverage(original,covered))continue;
     // wholeRun describes the entire candidate as one geometry run of {start, end, width} in
     // original pixels. The width 2*bin+Margin stands in for the ridge width.
     double originalLength=AxisLength(original); double[] wholeRun={0,originalLength,2*bin+settings.Margin};
     if(IsEdgeRun(original,wholeRun,analysis,stars,token)
      || IsIrregularRidge(original,wholeRun,analysis,token)
      || !HasSensorRidge(fits,original,analysis,stars,settings,token)) continue;
     original.StableRidge=true;
     // The last argument limits how far MeasureOriginalProfile may move the centre, to bin pixels
     // instead of the default 12.
     original.Segments=AdaptiveMasks(fits,original,noise*bin,bin,settings,stars,w,h,token,true,bin);
     original.Radius=original.Segments.Max(t=>t.Radius);original.VisibleSections=1;
     analysis.Trails.Add(original);covered.AddRange(original.Segments);added.Add(candidate);
    }
   }
  }
  /// <summary>
  /// Recovers long, faint ridges on monochrome images. It traces each seed along the full frame,
  /// confirms each mask section against the raw data, and keeps only the stretches that stay
  /// visible. Ridges lying along the guiding elongation of the stacked PSF must pass a higher
  /// contrast bar.
  /// </summary>
  private static void RecoverMonoRidges(FitsImage fits,Analysis analysis,float[] image,bool[] stars,
   List<StarSource> sources,GuidingShape guiding,Settings settings,ParallelOptions options){
   var token=options.CancellationToken;
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight,bin=analysis.Bin;
   // The minimum length is at least 440 original pixels. Frames shorter than that in both
   // directions are skipped.
   double minimum=Math.Max(440,settings.MinLength);
   if(Math.Max(fits.Width,fits.Height)<minimum) return;
   double conservatism=settings.Conservatism,noise=analysis.Noise;
   var covered=analysis.Trails.SelectMany(t=>t.MaskParts).ToList(); var added=new List<Trail>();
   foreach(var seed in FindRidgeSeeds(analysis,image,stars,512,3.8+.9*conservatism,options)){
    token.ThrowIfCancellationRequested();
    // Seeds shorter than 60% of the minimum in original pixels are dropped before the costly
    // refinement.
    if(bin*Math.Sqrt(seed.Dx*seed.Dx+seed.Dy*seed.Dy)<minimum*.6)continue;
    var axis=RefineRidgeSeed(image,stars,w,h,noise,seed,3.2+.8*conservatism); if(axis==null)continue;
    MapToOriginal(axis,bin);
    // The overlap test uses a 3-pixel lateral tolerance in original coordinates against ridges
    // already added in this pass.
    if(added.Any(other=>SectionOverlap(other,axis,3)))continue;
    var segments=TraceMonoRidge(fits,analysis,stars,axis,minimum,settings,token);
    double angle=Math.Atan2(axis.Y2-axis.Y1,axis.X2-axis.X1);
    // |cos|>.97 means the ridge runs within about 14° of the PSF's major axis. That applies only
    // when the PSF is clearly elongated (Elongation at least .28).
    bool sameAsGuiding=guiding.Elongation>=.28&&Math.Abs(Math.Cos(angle-guiding.Angle))>.97;
    foreach(Trail part in segments){
     if(!RidgeAddsCoverage(part,covered))continue;
     double length=AxisLength(part);
     double[] wholeRun={0,length,2*bin+settings.Margin};
     if(IsStellarSpike(part,sources,image,w,h,bin,noise,true) || IsFadingStellarRay(part,sources,image,analysis)
      || IsEdgeRun(part,wholeRun,analysis,stars,token))continue;
     part.StableRidge=true;
     // Each adaptive mask section must pass ConfirmMonoRidge on its own. The stricter
     // sameAsGuiding threshold applies to every section.
     var sections=AdaptiveMasks(fits,part,noise*bin,bin,settings,stars,w,h,token,true,bin)
      .Where(section=>ConfirmMonoRidge(fits,analysis,stars,section,settings,sameAsGuiding)).ToList();
     // The confirmed sections must together cover at least the minimum length and 70% of the
     // traced part, or the part is dropped.
     if(sections.Sum(section=>AxisLength(section))<Math.Max(minimum,length*.7))continue;
     // The confirmed sections are replaced by their visible sub-stretches, so the masks do not run
     // over quiet stretches.
     part.Segments=sections.SelectMany(section=>VisibleMonoMask(fits,analysis,stars,section)).ToList();
     if(!part.Segments.Any(section=>RidgeAddsCoverage(section,covered)))continue;
     part.Radius=part.Segments.Max(section=>section.Radius);part.VisibleSections=1;
     analysis.Trails.Add(part);covered.AddRange(part.Segments);added.Add(part);
    }
   }
  }
  /// <summary>
  /// Extends the seed across the frame and scores windows of about 104 original pixels. In each
  /// window it tries lateral offsets of up to 4 pixels. Runs of windows with contrast are returned
  /// as pieces that follow the best offsets and overlap the original seed span.
  /// </summary>
  private static List<Trail> TraceMonoRidge(FitsImage fits,Analysis analysis,bool[] stars,Trail seed,
   double minimum,Settings settings,CancellationToken token){
   double seedLength=AxisLength(seed),noise=analysis.Noise*analysis.Bin,conservatism=settings.Conservatism;
   double uxOld=(seed.X2-seed.X1)/seedLength,uyOld=(seed.Y2-seed.Y1)/seedLength;
   var track=seed.Clone(); Extend(track,fits.Width,fits.Height);
   // first is the signed distance from the seed start to the start of the extended track, measured
   // along the seed. It is usually negative, and it places each window back in seed coordinates.
   double first=(track.X1-seed.X1)*uxOld+(track.Y1-seed.Y1)*uyOld;
   // A 1000-pixel track gives round(9.6)=10 windows of exactly 100 pixels, so the windows tile the
   // whole length evenly.
   double length=AxisLength(track),step=104; int steps=Math.Max(1,(int)Math.Round(length/step)); double width=length/steps;
   double low=.1+.04*conservatism,high=.235+.07*conservatism;
   var contrast=new double[steps];var offsets=new double[steps];
   for(int i=0;i<steps;i++){
    token.ThrowIfCancellationRequested();
    double a=i*width,b=a+width,best=low;
    // Offsets are penalised by .025 per pixel, so an offset wins only by clearly beating the
    // centred position. A window that no offset improves beyond low keeps contrast 0.
    for(int offset=-4;offset<=4;offset+=2){
     int count;
     double value=RawRidgeMean(fits,analysis,stars,track,a,b,72,out count,0,offset)/noise;
     double penalized=value-Math.Abs(offset)*.025;
     if(count<36||penalized<best)continue;
     double core=RawRidgeMean(fits,analysis,stars,track,a,b,72,out count,2.5,offset)/noise;
     // The narrow-flank core measurement (flank 2.5) must hold at least 32% of the wide-flank
     // value, which rejects broad gradients with no fine core.
     if(count<36||core<Math.Max(.065,.32*value))continue;
     best=penalized;contrast[i]=penalized;offsets[i]=offset;
    }
   }
   var pieces=new List<Trail>();
   int pieceStart=0,pieceEnd=-1,strongCount=0;double sum=0;
   // The extra iteration at index==steps flushes the last open piece.
   for(int index=0;index<=steps;index++){
    bool continuous=index<steps&&contrast[index]>=low;
    // A piece ends at the last window, after more than two windows without contrast, or when the
    // chosen offset jumps by more than 4 pixels between the piece end and the current window.
    if(pieceEnd>=pieceStart&&(index==steps||index-pieceEnd>2||(continuous&&Math.Abs(offsets[pieceEnd]-offsets[index])>4))){
     int count=pieceEnd-pieceStart+1;double start=pieceStart*width,end=(pieceEnd+1)*width;
     // count includes bridged windows that added nothing to sum, so gaps lower the mean. The last
     // two conditions keep only pieces that overlap the span of the original seed.
     if(end-start>=minimum&&strongCount>=3&&sum/count>=high&&first+end>0&&first+start<seedLength)
      pieces.Add(new Trail{X1=track.X1+uxOld*start-uyOld*offsets[pieceStart],Y1=track.Y1+uyOld*start+uxOld*offsets[pieceStart],
       X2=track.X1+uxOld*end-uyOld*offsets[pieceEnd],Y2=track.Y1+uyOld*end+uxOld*offsets[pieceEnd]});
     pieceStart=0;pieceEnd=-1;strongCount=0;sum=0;
    }
    if(continuous){
     if(pieceEnd<pieceStart)pieceStart=index;
     pieceEnd=index;sum+=contrast[index];if(contrast[index]>=high)strongCount++;
    }
   }
   return pieces;
  }
  /// <summary>
  /// Confirms one mask section of a mono ridge from raw-data contrast over 176 samples. It needs a
  /// narrow profile, enough valid samples, a mean contrast above the threshold, and a fine core
  /// carrying at least 42% of that contrast.
  /// </summary>
  private static bool ConfirmMonoRidge(FitsImage fits,Analysis analysis,bool[] stars,Trail axis,Settings settings,bool sameAsGuiding){
   // Sections whose measured profile radius, without the margin, exceeds max(6, 2*Bin+1) are too
   // wide for this ridge type.
   if(axis.Radius-settings.Margin>Math.Max(6,2*analysis.Bin+1))return false;
   double length=AxisLength(axis),noise=analysis.Noise*analysis.Bin;int count;
   double value=RawRidgeMean(fits,analysis,stars,axis,0,length,176,out count)/noise;
   double required=(sameAsGuiding?.3:.11)+.055*settings.Conservatism;
   // count is an integer, so count<82.72 means that at least 83 of the 176 samples must be valid.
   if(count<82.72||value<required)return false;
   double core=RawRidgeMean(fits,analysis,stars,axis,0,length,176,out count,2.5)/noise;
   return count>=82.72&&core>=Math.Max(.07,.42*value);
  }
  /// <summary>
  /// Splits an axis into windows of about 36 pixels and yields the sub-axes where contrast is
  /// sustained. A strong axis uses a relative support level with tight edges. A weak one uses a
  /// fixed low level, tolerates longer quiet stretches and pads each end by one window.
  /// </summary>
  private static IEnumerable<Trail> VisibleMonoMask(FitsImage fits,Analysis analysis,bool[] stars,Trail axis){
   double length=AxisLength(axis),noise=analysis.Noise*analysis.Bin;
   int windows=Math.Max(1,(int)Math.Round(length/36));
   var contrast=new double[windows];
   for(int i=0;i<windows;i++){
    int valid;
    double value=RawRidgeMean(fits,analysis,stars,axis,length*i/windows,length*(i+1)/windows,48,out valid);
    contrast[i]=valid>=24?value/noise:double.NegativeInfinity;
   }
   // Windows with fewer than 24 valid samples score negative infinity. If every window does, peak
   // is negative infinity, and nothing is yielded.
   double peak=contrast.Max();bool strong=peak>=1.35;
   double support=strong?.15*peak:.045;int quietLimit=strong?1:3,uncertainEdge=strong?0:1;
   int start=-1,end=-1,count=0;
   // With 10 strong windows supported at 2, 3 and 5, window 4 is bridged because it is one quiet
   // window. Window 7 is the second quiet window after 5, which closes the run 2..5 as the
   // fraction .2 to .6 of the axis.
   for(int i=0;i<=windows;i++){
    if(i<windows&&contrast[i]>=support){
     if(start<0)start=i;end=i;count++;continue;
    }
    if(i<windows&&i-end<=quietLimit)continue;
    if(count>=Math.Min(2,windows)){
     // uncertainEdge widens weak runs by one window on each side, clamped to the axis ends.
     double p0=Math.Max(0,start-uncertainEdge)/(double)windows,p1=Math.Min(windows,end+1+uncertainEdge)/(double)windows;
     var visible=axis.Clone();
     visible.X1=axis.X1+(axis.X2-axis.X1)*p0;visible.Y1=axis.Y1+(axis.Y2-axis.Y1)*p0;
     visible.X2=axis.X1+(axis.X2-axis.X1)*p1;visible.Y2=axis.Y1+(axis.Y2-axis.Y1)*p1;
     yield return visible;
    }
    start=end=-1;count=0;
   }
  }
  /// <summary>
  /// Detects a ridge that is really light spreading from a bright star on or near its line. It
  /// requires a bright band next to the star that fades with distance. It also needs either stellar
  /// rays on both sides, or, for very bright stars, a matching fade on the opposite side.
  /// </summary>
  private static bool IsFadingStellarRay(Trail axis,List<StarSource> sources,float[] image,Analysis analysis){
   int bin=analysis.Bin,w=analysis.PreviewWidth,h=analysis.PreviewHeight;
   double length=AxisLength(axis)/bin,noise=analysis.Noise;
   double ux=(axis.X2-axis.X1)/(length*bin),uy=(axis.Y2-axis.Y1)/(length*bin);
   double x0=(axis.X1+.5)/bin-.5,y0=(axis.Y1+.5)/bin-.5;
   foreach(var source in sources){
    double along=(source.X-x0)*ux+(source.Y-y0)*uy;
    double across=Math.Abs((source.X-x0)*uy-(source.Y-y0)*ux);
    // Only stars within 105 preview pixels of the axis span and within 560 of both ends are
    // tested, and they must lie almost on the axis line, within max(2.25, .35×radius).
    if(along<-105||along>length+105||Math.Max(Math.Abs(along),Math.Abs(length-along))>560
     || across>Math.Max(2.25,source.Radius*.35))continue;
    double inner=Math.Max(6,source.Radius+2),width=22;
    double a=RadialMedian(image,w,h,source,ux,uy,inner,inner+width,1);
    double b=RadialMedian(image,w,h,source,ux,uy,inner,inner+width,-1);
    int side=length-along>=along ? 1 : -1; double radius=Math.Max(along,length-along);
    // far samples the longer side at 62% to 90% of the distance to its end.
    double far=RadialMedian(image,w,h,source,ux,uy,radius*.62,radius*.9,side);
    double sampledSide=side==1?a:b;
    // Skips stars where the far band is still bright, or where the near band on the sampled side
    // is not at least 2.3 times the larger of .7 noise and the far level.
    if(far>3*noise || sampledSide<Math.Max(noise*.7,far)*2.3) continue;
    // A star that is bright on both sides along the axis and also has rays in another direction is
    // taken as the source.
    if(Math.Min(a,b)>=1.4*noise && HasStellarRays(image,w,h,source,noise)) return true;
    double edge=Math.Min(along,length-along);
    // The opposite-side test runs only for stars with a peak of at least 1200 noise, both near
    // bands at least one noise unit, and the shorter end at least 60 pixels away.
    if(source.Peak<1200*noise || Math.Min(a,b)<noise || edge<60)continue;
    double opposite=RadialMedian(image,w,h,source,ux,uy,edge*.62,edge*.9,-side);
    if((side==1?b:a) >= Math.Max(noise*.5,opposite)*2) return true;
   }
   return false;
  }
  /// <summary>
  /// Tests for a fine ridge in the raw data over windows of about 110 original pixels, using at
  /// least 3 windows. It needs enough valid windows, mostly tentative contrast, a core in most
  /// windows, a share of strong windows and a sufficient total.
  /// </summary>
  private static bool HasSensorRidge(FitsImage fits,Trail axis,Analysis analysis,bool[] stars,Settings settings,CancellationToken token){
   double length=AxisLength(axis),noise=analysis.Noise*analysis.Bin;
   int windows=Math.Max(3,(int)Math.Ceiling(length/110)); double width=length/windows;
   int strong=0,tentative=0,stellarCore=0,total=0; double sum=0; double conservatism=settings.Conservatism;
   for(int i=0;i<windows;i++){
    token.ThrowIfCancellationRequested();
    int count;
    double value=RawRidgeMean(fits,analysis,stars,axis,i*width,(i+1)*width,48,out count)/noise;
    if(count < 24)continue;
    total++;sum+=value;
    if(value>.21+.09*conservatism)tentative++;
    if(value>.36+.12*conservatism)strong++;
    double core=RawRidgeMean(fits,analysis,stars,axis,i*width,(i+1)*width,48,out count,2.5)/noise;
    if(count>=24&&core>Math.Max(.11+.05*conservatism,.3*value))stellarCore++;
   }
   // With conservatism 0 and six valid windows, it needs at least 4 tentative windows, 4 core
   // windows, 2 strong windows and a summed contrast of at least 1.92.
   return total>=Math.Max(2,windows/2)&&tentative>=Math.Ceiling(total*.65)
    &&stellarCore>=Math.Ceiling(total*.6)&&strong>=Math.Max(2,total/3)&&sum>=total*(.32+.1*conservatism);
  }
  /// <summary>
  /// Sums the strip along every straight line, through a recursion that doubles the number of
  /// combined lines at each level. It then takes local maxima across the strip as seeds, giving
  /// each a start point, a direction vector and a score. Up to 44 distinct seeds per strip are
  /// returned.
  /// </summary>
  private static RidgeSeed[] ProjectRidgeStrip(float[] image,int width,int height,RidgeStrip strip,
   int stripeSize,double threshold,CancellationToken token){
   int primary=strip.Transpose?height:width,secondary=strip.Transpose?width:height;
   int count=Math.Min(stripeSize,secondary-strip.Start);
   if(count<28||primary<13)return new RidgeSeed[0];
   // Each row has stripeSize extra padding cells, because the second half-block is read shifted by
   // up to half a block. The arrays start zeroed, so the padding adds nothing.
   int pad=primary+stripeSize;
   var a=new float[stripeSize*pad]; var b=new float[a.Length];
   for(int row=0;row<count;row++){
    int k=strip.Start+row;
    for(int i=0;i<primary;i++){
     int along=strip.Reverse?primary-1-i:i;
     a[row*pad+i]=image[strip.Transpose?along*width+k:k*width+along];
    }
   }
   var peaks=new List<RidgeSeed>();
   // At level pieces, each row in a block holds the sum of pieces lines along a path whose lateral
   // drift across the block grows with offset. a holds the previous level and b the current one.
   for(int pieces=2;pieces<=stripeSize;pieces*=2){
    token.ThrowIfCancellationRequested();
    int half=pieces/2;double norm=Math.Sqrt(pieces);
    for(int start=0;start<count;start+=pieces){
     for(int offset=0;offset<pieces;offset++){
      // The first half-block row is added to the matching second half-block row, shifted by
      // (offset+1)/2 cells, which extends the drift over twice as many lines.
      int left=(start+offset/2)*pad,right=left+half*pad+(offset+1)/2;
      int row=(start+offset)*pad;
      for(int i=0;i<primary;i++)b[row+i]=a[left+i]+a[right+i];
      int lines=Math.Min(pieces,count-start);
      // Peaks are searched only at levels of 64 or more lines, and only when at least 75% of the
      // block exists, so seeds always span a long stretch.
      if(pieces<64 || lines*4<pieces*3)continue;
      for(int i=5;i<primary-5;i++){int j=row+i;
       float center=b[j];
       // The centre must be a local maximum at a level above 35% of the threshold scaled to the
       // block. The loop stays 5 cells from the ends, so the ±4 flanks remain inside the row.
       if(center<b[j-1]||center<=b[j+1]||center<threshold*norm*.35f)continue;
       // The score weights the centre against flanks 4 cells away and divides by √pieces, because
       // summing pieces noise-normalised values grows noise by that factor.
       float score=(.5f*center+.25f*(b[j-1]+b[j+1])-.5f*(b[j-4]+b[j+4]))/(float)norm;
       if(score<threshold)continue;
       int line=strip.Start+start,along=strip.Reverse?primary-1-i:i;
       // The drift is rescaled from a full block to the lines actually present and reversed for
       // mirrored strips. The start is the block's first line at the peak position.
       double dp=(strip.Reverse?-offset:offset)*(((double)lines-1)/(pieces-1));
       peaks.Add(strip.Transpose ? new RidgeSeed{X=line,Y=along,Dx=lines-1,Dy=dp,Score=score}
                                 : new RidgeSeed{X=along,Y=line,Dx=dp,Dy=lines-1,Score=score});
      }
     }
    }
    // Swapping the buffers makes this level's sums the input of the next level without copying.
    var p=a;a=b;b=p;
   }
   var best=new List<RidgeSeed>();
   // Seeds are kept best score first, skipping any that duplicate a kept seed, with at most 44 per
   // strip.
   foreach(var seed in peaks.OrderByDescending(p=>p.Score)){
    if(best.Any(kept=>SameRidgeSeed(kept,seed)))continue;
    best.Add(seed);
    if(best.Count==44)break;
   }
   return best.ToArray();
  }
  /// <summary>
  /// Two seeds count as one when b is parallel to a within |cos|≥.999 and b's midpoint lies within
  /// 2 pixels of a's line, between a's start and end.
  /// </summary>
  private static bool SameRidgeSeed(RidgeSeed a,RidgeSeed b){
   double aLength=Math.Sqrt(a.Dx*a.Dx+a.Dy*a.Dy),bLength=Math.Sqrt(b.Dx*b.Dx+b.Dy*b.Dy);
   double ux=a.Dx/aLength,uy=a.Dy/aLength;
   if(Math.Abs(ux*b.Dx+uy*b.Dy)<.999*bLength)return false;
   double rx=b.X+b.Dx/2-a.X,ry=b.Y+b.Dy/2-a.Y;
   double along=rx*ux+ry*uy,across=ry*ux-rx*uy;
   return Math.Abs(across)<=2 && along>=0 && along<=aLength;
  }
  /// <summary>
  /// Searches a 5×5 grid of small shifts of the seed's two ends across its direction and keeps the
  /// line with the highest RidgeContrast above minimum. It returns null when no line beats minimum.
  /// </summary>
  private static Trail RefineRidgeSeed(float[] image,bool[] stars,int w,int h,double noise,RidgeSeed seed,double minimum){
   double length=Math.Sqrt(seed.Dx*seed.Dx+seed.Dy*seed.Dy),ux=seed.Dy/length,uy=seed.Dx/length;
   Trail best=null;int samples=Math.Min(100,(int)length);
   for(int line=-2;line<=2;line++)for(int along=-2;along<=2;along++){
    // The along term moves both ends sideways together, and the line term moves them in opposite
    // directions. along=0 with line=2 shifts the start by -1.4 and the end by +1.4 pixels, which
    // rotates the seed.
    double shift=.55*along-.7*line,otherShift=.55*along+.7*line;
    double x=seed.X-ux*shift,y=seed.Y+uy*shift;
    double vx=seed.Dx-ux*(otherShift-shift),vy=seed.Dy+uy*(otherShift-shift),norm=Math.Sqrt(vx*vx+vy*vy);
    double contrast=RidgeContrast(image,stars,w,h,noise,x,y,vx/norm,vy/norm,norm,samples);
    // minimum rises to every new best, so only strictly better candidates replace best.
    if(contrast<=minimum)continue;
    minimum=contrast;best=new Trail{X1=x,Y1=y,X2=x+vx,Y2=y+vy};
   }
   return best;
  }
  /// <summary>
  /// Scores how much a line stands above its sides. Each sample compares the centre with each side
  /// 2 pixels away and with a second difference reaching 4 pixels. Each term is clipped to -3 to 4
  /// noise units, and the total is divided by √valid.
  /// </summary>
  private static double RidgeContrast(float[] image,bool[] stars,int w,int h,double noise,
   double x,double y,double ux,double uy,double length,int samples){
   double centered=0,near=0,far=0;int valid=0;
   for(int i=0;i<samples;i++){
    double u=(i+.5)*length/samples,px=x+ux*u,py=y+uy*u;
    // A sample is skipped near the border, or when the centre or either 2-pixel side sample falls
    // on a star.
    if(px<5||py<5||px>=w-6||py>=h-6||IsStar(stars,w,h,px,py)||IsStar(stars,w,h,px+2*uy,py-2*ux)||IsStar(stars,w,h,px-2*uy,py+2*ux))continue;
    double a=Sample(image,w,h,px,py),n=Sample(image,w,h,px+2*uy,py-2*ux),o=Sample(image,w,h,px-2*uy,py+2*ux);
    double p=Sample(image,w,h,px+4*uy,py-4*ux)+Sample(image,w,h,px-4*uy,py+4*ux);
    centered+=Math.Max(-3,Math.Min(4,(a-n)/noise));
    near+=Math.Max(-3,Math.Min(4,(a-o)/noise));
    // far combines -2/3 of the 2-pixel pair and 1/6 of the 4-pixel pair, which cancels a constant
    // or linear background across the line.
    far+=Math.Max(-3,Math.Min(4,(a-(n+o)*2/3+p/6)/noise));
    valid++;
   }
   // Taking the minimum of the two one-sided differences means a brightness step, bright on one
   // side only, cannot score well. Fewer than half valid samples score 0.
   if(valid<samples*.5)return 0;
   return (.65*Math.Min(centered,near)+.35*far)/Math.Sqrt(valid);
  }
  /// <summary>
  /// Samples 16 evenly spaced points along the ridge. It counts as new coverage when at least 3 of
  /// them lie outside every existing mask capsule.
  /// </summary>
  private static bool RidgeAddsCoverage(Trail ridge,List<Trail> existing){
   int newSamples=0;
   for(int i=0;i<16;i++){
    double u=(i+.5)/16,x=ridge.X1+(ridge.X2-ridge.X1)*u,y=ridge.Y1+(ridge.Y2-ridge.Y1)*u;
    if(!existing.Any(part=>CoveredBy(part,x,y)))newSamples++;
   }
   return newSamples>=3;
  }
  /// <summary>
  /// Extends narrow mask parts past their ends while a second-difference line signal persists in
  /// the preview. Each extension is measured at full resolution and appended to the trail.
  /// </summary>
  private static void CompleteNarrowEnds(FitsImage fits,Analysis analysis,float[] image,bool[] stars,Settings settings,CancellationToken token){
   // existing is captured once, so the extensions added here do not block the probes of later
   // parts.
   var existing=analysis.Trails.SelectMany(t=>t.MaskParts).ToList();
   int bin=analysis.Bin;
   foreach(var track in analysis.Trails){
    var additions=new List<Trail>();
    foreach(var part in track.Segments.ToArray()){
     // Only narrow parts (profile radius without margin at most max(5, 2*bin+2)) of at least
     // max(24, 8*bin) original pixels are extended.
     double length=AxisLength(part); if(part.Radius-settings.Margin>Math.Max(5,2*bin+2)||length<Math.Max(24,8*bin))continue;
     double ux=(part.X2-part.X1)/length,uy=(part.Y2-part.Y1)/length;
     for(int direction=-1;direction<=1;direction+=2){
      token.ThrowIfCancellationRequested();
      double x=direction<0?part.X1:part.X2,y=direction<0?part.Y1:part.Y2;
      double probeX=x+ux*direction*2*bin,probeY=y+uy*direction*2*bin;
      // The end is not grown when the point 2×bin beyond it is already covered by a different mask
      // part.
      if(existing.Any(p=>!ReferenceEquals(p,part)&&CoveredBy(p,probeX,probeY)))continue;
      int quiet=0,stellarGap=0,end=0;
      for(int step=1;step<=128;step++){
       // Steps one bin of original pixels at a time, up to 128 steps, and converts each position
       // into preview coordinates.
       double ox=(x+ux*direction*step*bin+.5)/bin-.5;
       double oy=(y+uy*direction*step*bin+.5)/bin-.5;
       if(ox<7||oy<7||ox>=analysis.PreviewWidth-8||oy>=analysis.PreviewHeight-8)break;
       var values=new List<float>();
       for(int k=-3;k<=3;k++){
        double sx=ox+ux*k,sy=oy+uy*k;
        if(!IsStar(stars,analysis.PreviewWidth,analysis.PreviewHeight,sx,sy)) {
         double a=Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,sx,sy);
         double pedestal=Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,sx-uy*2,sy+ux*2)
          + Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,sx+uy*2,sy-ux*2);
         double far=Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,sx-uy*4,sy+ux*4)
          + Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,sx+uy*4,sy-ux*4);
         values.Add((float)(a-pedestal*.6666666666666666+far/6));
        }
       }
       // A step with fewer than 4 of its 7 samples off stars is passed over without counting as
       // quiet. More than 30 such steps in a row stop the growth.
       if(values.Count<4){ if(++stellarGap>30)break; continue; }
       stellarGap=0;
       // A step whose median second difference exceeds (.6+.6×Conservatism) noise moves end. Three
       // quiet steps in a row stop the growth.
       if(Median(values.ToArray())>analysis.Noise*(.6+.6*settings.Conservatism)){end=step;quiet=0;}
       else if(++quiet>=3)break;
      }
      if(end<2)continue;
      // The extension starts one bin inside the old end, so the new mask overlaps the existing
      // part with no gap.
      var extension=new Trail{X1=x-ux*direction*bin,Y1=y-uy*direction*bin,
       X2=x+ux*direction*end*bin,Y2=y+uy*direction*end*bin};
      additions.AddRange(AdaptiveMasks(fits,extension,analysis.Noise*bin,bin,settings,stars,analysis.PreviewWidth,analysis.PreviewHeight,token,part.StableRidge));
     }
    }
    // Additions are appended only after all parts of the track have been visited, so the loop
    // never iterates its own new parts.
    track.Segments.AddRange(additions);
    if(track.Segments.Count>0)track.Radius=track.Segments.Max(p=>p.Radius);
   }
  }
  /// <summary>
  /// Looks for long, narrow, weak groups and fits a slightly rotated axis to them in the raw data.
  /// It extends that axis across the frame and adds masks for windows with enough evidence that are
  /// not yet covered. The additions go to the group's owning trail.
  /// </summary>
  private static void CompleteWeakRidges(FitsImage fits,Analysis analysis,bool[] stars,Settings settings,CancellationToken token){
   int bin=analysis.Bin; double noise=analysis.Noise*bin;
   var covered=analysis.Trails.SelectMany(t=>t.MaskParts).ToList();
   foreach(var group in CollectMaskGroups(analysis,token)){
    token.ThrowIfCancellationRequested();
    // The longest merged run of the group decides whether it is long enough. Every group has at
    // least one part, so GeometryRuns is never empty.
    var longest=GeometryRuns(group,bin,settings.Margin).OrderByDescending(r=>r[1]-r[0]).First();
    double run=longest[1]-longest[0];
    double radiusEstimate=LengthQuantile(group.Parts,p=>Math.Max(1.2,p.Radius-settings.Margin),.35);
    // Candidates need a run of at least max(700, 2×MinLength) and a length-weighted
    // 35th-percentile profile radius of at most max(4, 1.9×bin).
    if(run<Math.Max(700,2*settings.MinLength) || radiusEstimate>Math.Max(4,1.9*bin))continue;
    var local=group.Axis; double len=AxisLength(local),ux=(local.X2-local.X1)/len,uy=(local.Y2-local.Y1)/len;
    var within=new Trail{X1=local.X1+ux*longest[0],Y1=local.Y1+uy*longest[0],
     X2=local.X1+ux*longest[1],Y2=local.Y1+uy*longest[1]};
    int n;double density=RawRidgeMean(fits,analysis,stars,within,0,run,256,out n);
    // Groups whose run already averages more than .85 noise are bright enough to be detected
    // elsewhere, so they are skipped, as are runs with fewer than 96 valid samples.
    if(n<96||density>.85*noise)continue;
    Trail axis=null;
    // The stacked Owner axis is tested before refitting the local fragment.
    if(AxisLength(group.Owner)>run+200&&SameTrack(group.Owner,within))axis=RefineWeakAxis(fits,analysis,stars,group.Owner,token);
    if(axis==null)axis=RefineWeakAxis(fits,analysis,stars,within,token);
    if(axis==null)continue;
    run=AxisLength(axis);ux=(axis.X2-axis.X1)/run;uy=(axis.Y2-axis.Y1)/run;
    var extended=axis.Clone();Extend(extended,fits.Width,fits.Height);
    double first=(extended.X1-axis.X1)*ux+(extended.Y1-axis.Y1)*uy;
    double last=(extended.X2-axis.X1)*ux+(extended.Y2-axis.Y1)*uy;
    // The extended axis is cut into windows of about max(144, 64×bin) original pixels.
    int windows=Math.Max(1,(int)Math.Round((last-first)/Math.Max(144,64*bin)));
    double width=(last-first)/windows;
    var results=new List<Trail>();
    int badWindows=0,goodWindows=0;double goodEvidence=0;bool supported=false;
    for(int i=0;i<windows;i++){
     token.ThrowIfCancellationRequested();
     double a=first+i*width,b=a+width;
     double value=RawRidgeMean(fits,analysis,stars,axis,a,b,(int)Math.Min(256,Math.Ceiling(width)),out n,0,0);
     // Evidence is the mean contrast scaled by √n and divided by noise, a significance that grows
     // with the number of valid samples.
     double evidence=value*Math.Sqrt(n)/noise;
     if(n>=48&&evidence>=1.35+.4*settings.Conservatism){
      badWindows=0;goodWindows++;goodEvidence+=evidence;
      double middle=(a+b)/2;
      supported|=group.Parts.Any(p=>CoveredBy(p,axis.X1+ux*middle,axis.Y1+uy*middle));
      if(!covered.Any(p=>CoveredBy(p,axis.X1+ux*middle,axis.Y1+uy*middle)))
       results.Add(new Trail{X1=axis.X1+ux*a,Y1=axis.Y1+uy*a,X2=axis.X1+ux*b,Y2=axis.Y1+uy*b,
        Radius=radiusEstimate+settings.Margin,StableRidge=true,CoreSignal=value});
     }else badWindows++;
     // A block closes after two bad windows in a row or at the last window. Its uncovered good
     // windows are added only if the block has 2 good windows and evidence 4.2 when it touches the
     // group's own parts, otherwise 3 windows and 6.2.
     if(badWindows>=2 || i==windows-1){
      if(goodWindows>=(supported?2:3) && goodEvidence>=(supported?4.2:6.2)){
       group.Owner.Segments.AddRange(results);covered.AddRange(results);
      }
      results=new List<Trail>();badWindows=goodWindows=0;goodEvidence=0;supported=false;
     }
    }
   }
  }
  /// <summary>
  /// Tries 13 rotations times 7 lateral offsets of the seed and keeps the line with the highest raw
  /// mean. It returns null when the best is too faint, brighter than .85 noise, or unsupported in
  /// either half.
  /// </summary>
  private static Trail RefineWeakAxis(FitsImage fits,Analysis analysis,bool[] stars,Trail seed,CancellationToken token){
   double noise=analysis.Noise*analysis.Bin,minimum=.12*noise;
   double length=AxisLength(seed),ux=(seed.X2-seed.X1)/length,uy=(seed.Y2-seed.Y1)/length;
   double step=Math.Max(1,.45*analysis.Bin); int count=(int)Math.Max(384,Math.Min(1800,length)); Trail best=null;
   for(int phase=-6;phase<=6;phase++){
    token.ThrowIfCancellationRequested();
    // For a 1000-pixel seed, phase 6 moves the two ends 1.8 pixels in opposite directions. Offsets
    // step by max(1, .45×Bin) pixels.
    double curvature=phase*.0006*length/2;
    for(int offset=-3;offset<=3;offset++){
     double left=offset*step-curvature,right=offset*step+curvature;
     var line=new Trail{X1=seed.X1-uy*left,Y1=seed.Y1+ux*left,X2=seed.X2-uy*right,Y2=seed.Y2+ux*right};
     int n;double value=RawRidgeMean(fits,analysis,stars,line,0,AxisLength(line),count,out n);
     if(n<count*.42||value<=minimum)continue;
     minimum=value;best=line;
    }
   }
   // Both halves of the winner must show at least .07 noise with 40% valid samples, so a line
   // carried by a single bright stretch is rejected.
   if(best==null || minimum>.85*noise)return null;
   double half=AxisLength(best)/2;count=(int)Math.Max(256,Math.Min(1500,half));
   int support;
   if(RawRidgeMean(fits,analysis,stars,best,0,half,count,out support)<.07*noise || support<count*.4
     || RawRidgeMean(fits,analysis,stars,best,half,2*half,count,out support)<.07*noise || support<count*.4)
    return null;
   return best;
  }
  /// <summary>
  /// Averages a second-difference ridge contrast over samples spaced evenly between first and last
  /// along the axis, optionally shifted sideways by shift. Samples near the border, on stars or
  /// non-finite are skipped. valid returns how many samples counted.
  /// </summary>
  private static double RawRidgeMean(FitsImage fits,Analysis analysis,bool[] stars,Trail axis,
   double first,double last,int samples,out int valid,double profileFlank=0,double shift=0){
   int bin=analysis.Bin; double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   // The default flank is max(4, 1.3×bin) original pixels. Each sample is clipped to
   // ±2.5×Noise×Bin, so a single star residue cannot dominate the mean.
   double flank=profileFlank>0?profileFlank:Math.Max(4,1.3*bin); double span=2*flank+1,cap=2.5*analysis.Noise*bin; double sum=0;valid=0;
   for(int i=0;i<samples;i++){
    double d=first+(last-first)*(i+.5)/samples;
    double x=axis.X1+ux*d-uy*shift,y=axis.Y1+uy*d+ux*shift;
    if(x<span||y<span||x>=fits.Width-span||y>=fits.Height-span)continue;
    if(IsStar(stars,analysis.PreviewWidth,analysis.PreviewHeight,(x+.5)/bin-.5,(y+.5)/bin-.5))continue;
    double value=OriginalSample(fits,x,y);
    double pedestal=OriginalSample(fits,x-uy*flank,y+ux*flank)+OriginalSample(fits,x+uy*flank,y-ux*flank);
    double far=OriginalSample(fits,x-uy*2*flank,y+ux*2*flank)+OriginalSample(fits,x+uy*2*flank,y-ux*2*flank);
    // The weights 1, -2/3 and 1/6 cancel any constant, linear or quadratic background across the
    // line. For f(d)=d² the result is 0-(4/3)f²+(8/6)f²=0.
    double second=value-pedestal*.6666666666666666+far/6;
    if(!FitsImage.Finite(second))continue;sum+=Math.Max(-cap,Math.Min(cap,second));valid++;
   }
   // Returns 0 when no sample is valid. Callers check valid to tell that case apart from a real
   // zero.
   return valid==0?0:sum/valid;
  }
  /// <summary>
  /// Tests whether a point lies inside the part's capsule, within Radius of its nearest point on
  /// the segment. A zero-length part is treated as a disc around X1,Y1.
  /// </summary>
  private static bool CoveredBy(Trail part,double x,double y){
   double dx=part.X2-part.X1,dy=part.Y2-part.Y1,l2=dx*dx+dy*dy;
   double u=l2>0?Math.Max(0,Math.Min(1,((x-part.X1)*dx+(y-part.Y1)*dy)/l2)):0;
   double ox=x-part.X1-u*dx,oy=y-part.Y1-u*dy;
   return ox*ox+oy*oy<=part.Radius*part.Radius;
  }
  /// <summary>
  /// Decides which mask groups survive. Stellar-ray groups are dropped. Long clean runs, or an
  /// evenly spaced set of shorter runs, make a group strong. Other groups survive only beside a
  /// long, high-contrast strong group, and every trail keeps only the parts of surviving groups.
  /// </summary>
  private static void KeepSupportedGeometry(Analysis analysis,float[] image,bool[] stars,
   List<StarSource> sources,Settings settings,CancellationToken token){
   var groups=CollectMaskGroups(analysis,token);
   foreach(var group in groups){
    group.Runs=GeometryRuns(group,analysis.Bin,settings.Margin);
    bool core=group.Parts.Any(p=>p.Radius-settings.Margin<=5*analysis.Bin);
    // Only groups with at least one narrow part can be classed as a stellar ray. Such groups are
    // skipped before their contrast is measured, and they are never kept.
    group.StellarRay=core && IsStellarSpike(group.Axis,sources,image,analysis.PreviewWidth,analysis.PreviewHeight,analysis.Bin,analysis.Noise,true);
    if(group.StellarRay)continue;
    // Contrast must be set before IsNebulaEdge runs, because that test reads group.Contrast.
    group.Contrast=GroupContrast(group,analysis,image,stars);
    group.EdgeLike=IsNebulaEdge(group,analysis,stars,settings,token);
    // A strong run must reach MinLength, be at least six times its width and lie at least 35% off
    // stars.
    group.Strong=!group.EdgeLike && group.Runs.Any(r=>r[1]-r[0]>=settings.MinLength
     && r[1]-r[0]>=6*r[2] && ClearFraction(group.Axis,r[0],r[1],analysis,stars)>=.35);
    if(!group.Strong && !group.EdgeLike){
     var segments=group.Runs.Where(r=>r[1]-r[0]>=Math.Max(20,settings.MinLength*.3)
      && r[1]-r[0]>=6*r[2] && ClearFraction(group.Axis,r[0],r[1],analysis,stars)>=.35).ToList();
     // Four or more shorter runs whose centre spacings have a standard deviation of at most 20% of
     // the mean also make a group strong. Gaps of 100, 105 and 95 give about 4.1, which passes.
     if(segments.Count>=4){
      var gaps=new List<double>();
      for(int i=1;i<segments.Count;i++)gaps.Add((segments[i][0]+segments[i][1]-
       segments[i-1][0]-segments[i-1][1])/2);
      double mean=gaps.Average();
      group.Strong=Math.Sqrt(gaps.Average(v=>(v-mean)*(v-mean)))<=mean*.2;
     }
    }
   }
   // Second pass: a weak group is kept when it lies on the extension of a qualifying strong group,
   // or beside one.
   var keepGroup=new HashSet<Trail>();
   foreach(var group in groups){
    if(group.StellarRay)continue;
    bool keep=group.Strong;
    // Edge-like groups are considered only when parallel flight support exists. The strong partner
    // must have contrast 8 or more and be at least max(700, 3×the group's longest run) long.
    if(!keep && (!group.EdgeLike || HasParallelFlightSupport(group,groups,analysis,settings))){
     foreach(var strong in groups.Where(g=>g.Strong && g.Contrast>=8
      && AxisLength(g.Axis)>=Math.Max(700,3*group.Runs.Max(r=>r[1]-r[0])))){
      double strongLength=AxisLength(strong.Axis),groupLength=AxisLength(group.Axis);
      double ux=(strong.Axis.X2-strong.Axis.X1)/strongLength,uy=(strong.Axis.Y2-strong.Axis.Y1)/strongLength;
      double dot=Math.Abs(((group.Axis.X2-group.Axis.X1)*ux+(group.Axis.Y2-group.Axis.Y1)*uy)/groupLength);
      double mx=(group.Axis.X1+group.Axis.X2)/2,my=(group.Axis.Y1+group.Axis.Y2)/2;
      double normal=Math.Abs((mx-strong.Axis.X1)*-uy+(my-strong.Axis.Y1)*ux);
      double along=(mx-strong.Axis.X1)*ux+(my-strong.Axis.Y1)*uy;
      double far=Math.Max(200,Math.Min(analysis.Width,analysis.Height)*.13);
      // near is 1.5 times the strong group's median profile radius plus 3, and at least 2×Bin.
      // Groups with a substantial run may instead lie anywhere within the far distance.
      double near=Math.Max(2*analysis.Bin,1.5*Median(strong.Parts.Select(p=>(float)Math.Max(1.2,p.Radius-settings.Margin+3)).ToArray()));
      bool substantial=group.Runs.Any(r=>r[1]-r[0]>=Math.Max(24,settings.MinLength*.3) && r[1]-r[0]>=6*r[2]);
      // The group must be parallel within |cos|≥.998, and its midpoint must lie within 200 pixels
      // of the strong axis's span.
      if(dot>=.998 && (normal<=near || substantial && normal<=far) && along>=-200 && along<=strongLength+200){keep=true;break;}
     }
    }
    if(!keep)continue;
    foreach(var part in group.Parts)keepGroup.Add(part);
   }
   // Each trail's segments are filtered by reference, against the parts of the groups that were
   // kept.
   foreach(var track in analysis.Trails){
    track.Segments=track.Segments.Where(keepGroup.Contains).ToList();
    if(track.Segments.Count>0)track.Radius=track.Segments.Max(p=>p.Radius);
   }
   analysis.Trails.RemoveAll(t=>t.Segments.Count==0);
  }
  /// <summary>
  /// Classes a group as a nebula edge unless one of its runs is very long. Its substantial runs
  /// must all be one-sided steps, or, at low contrast, irregular ridges. With no substantial run,
  /// every run must be a step.
  /// </summary>
  private static bool IsNebulaEdge(MaskGroup group,Analysis analysis,bool[] stars,Settings settings,CancellationToken token){
   if(group.Runs.Any(r=>r[1]-r[0]>=Math.Max(700,3*settings.MinLength)))return false;
   var substantial=group.Runs.Where(r=>r[1]-r[0]>=settings.MinLength && r[1]-r[0]>=6*r[2]).ToList();
   if(substantial.Count==0)return group.Runs.All(run=>IsEdgeRun(group.Axis,run,analysis,stars,token));
   return substantial.All(run=>IsEdgeRun(group.Axis,run,analysis,stars,token)
    || (group.Contrast<8 && IsIrregularRidge(group.Axis,run,analysis,token)));
  }
  // A real ridge can be non-constant, but its paired side samples still cancel
  // their common nebula value at several points along the run.
  private static bool IsIrregularRidge(Trail axis,double[] run,Analysis analysis,CancellationToken token){
   // Projects the run into the preview and compares paired side samples, a nine-position cross
   // scan and six lateral profile levels across 4 to 8 windows. It returns true only when few
   // windows show a centred ridge and the side levels vary by more than 1.05 noise.
   int bin=analysis.Bin,w=analysis.PreviewWidth,h=analysis.PreviewHeight;
   double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   // run[2] equals 2×profile+6, so core is the profile radius in preview pixels plus 1, clamped to
   // 2..5.
   double core=Math.Max(2,Math.Min(5,(run[2]-6)/(2*bin)+1));
   double spacing=3*core+6;
   double[] offsets={-3*core-5,-3*core,-2*core-1,2*core+1,3*core,3*core+5};
   // Window count scales with the run length, at one window per 16×bin original pixels, clamped to
   // 4..8.
   int windows=Math.Max(4,Math.Min(8,(int)Math.Round((run[1]-run[0])/(16*bin))));
   int valid=0,irregular=0;var spread=new List<float>();
   for(int window=0;window<windows;window++){
    token.ThrowIfCancellationRequested();
    var difference=new List<float>();
    var profiles=new List<float>[offsets.Length];for(int i=0;i<profiles.Length;i++)profiles[i]=new List<float>();
    var colour=new List<float>[9];for(int i=0;i<colour.Length;i++)colour[i]=new List<float>();
    for(int sample=0;sample<24;sample++){
     double position=run[0]+(run[1]-run[0])*(window+(sample+.5)/24)/windows;
     double x=(axis.X1+ux*position+.5)/bin-.5,y=(axis.Y1+uy*position+.5)/bin-.5;
     if(x<spacing||y<spacing||x>=w-spacing||y>=h-spacing)continue;
     double positive=Sample(analysis.Preview,w,h,x+2*core*uy,y-2*core*ux);
     double negative=Sample(analysis.Preview,w,h,x-2*core*uy,y+2*core*ux);
     // The absolute difference of the samples at ±2×core sets how large a side imbalance the ridge
     // has to beat.
     difference.Add((float)Math.Abs(positive-negative));
     for(int i=0;i<offsets.Length;i++)
      profiles[i].Add((float)Sample(analysis.Preview,w,h,x-uy*offsets[i],y+ux*offsets[i]));
     // Nine cross positions 0.75 pixels apart, centred on the axis, each take the
     // quadratic-cancelling second difference, to find where the ridge peaks across the line.
     for(int k=0;k<colour.Length;k++){
      double cross=(k-4)*.75;
      double cx=x-uy*cross,cy=y+ux*cross; // perpendicular signed offset
      double val=Sample(analysis.Preview,w,h,cx,cy);
      double pedestal=Sample(analysis.Preview,w,h,cx-uy*core,cy+ux*core)
       + Sample(analysis.Preview,w,h,cx+uy*core,cy-ux*core);
      double far=Sample(analysis.Preview,w,h,cx-uy*2*core,cy+ux*2*core)
       + Sample(analysis.Preview,w,h,cx+uy*2*core,cy-ux*2*core);
      colour[k].Add((float)(val-pedestal*.6666666666666666+far/6));
     }
    }
    if(difference.Count<12)continue;
    valid++;
    foreach(var values in profiles)spread.Add((float)Median(values.ToArray()));
    double best=double.NegativeInfinity;int bestIndex=0;
    for(int i=0;i<colour.Length;i++){
     double value=Median(colour[i].ToArray());
     if(value>best){best=value;bestIndex=i;}
    }
    // The counter named irregular counts windows where the best cross position lies within ±1.5
    // pixels of the axis and beats both .9 noise and half the side imbalance.
    if(Math.Abs(bestIndex-4)<=2 && best>=Math.Max(.9*analysis.Noise,.5*Median(difference.ToArray())))
     irregular++;
   }
   // Fewer than 4 valid windows, or centred ridges in at least 80% of the windows, give false.
   if(valid<4 || irregular>=Math.Ceiling(.8*valid))return false;
   spread.Sort();
   double delta=spread[(int)((spread.Count-1)*.9)]-spread[(int)((spread.Count-1)*.1)];
   return delta>1.05*analysis.Noise;
  }
  /// <summary>
  /// Detects a brightness step across the axis at separations of 3, 5 and 8 preview pixels. A step
  /// means the centre is clearly brighter than one side but not the other. Two of the three
  /// separations must show it.
  /// </summary>
  private static bool IsEdgeRun(Trail axis,double[] run,Analysis analysis,bool[] stars,CancellationToken token){
   double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight,stepCount=0;
   foreach(var separation in new[]{3.0,5.0,8.0}){
    token.ThrowIfCancellationRequested();
    var ownDifference=new List<float>();var crossDifference=new List<float>();
    int span=Math.Max(24,Math.Min(128,(int)((run[1]-run[0])/analysis.Bin)));
    for(int i=0;i<span;i++){
     double d=run[0]+(run[1]-run[0])*(i+.5)/span;
     double x=(axis.X1+ux*d+.5)/analysis.Bin-.5,y=(axis.Y1+uy*d+.5)/analysis.Bin-.5;
     if(x<separation+2||y<separation+2||x>=w-separation-3||y>=h-separation-3)continue;
     if(IsStar(stars,w,h,x,y)||IsStar(stars,w,h,x-uy*separation,y+ux*separation)||IsStar(stars,w,h,x+uy*separation,y-ux*separation))continue;
     double center=Sample(analysis.Preview,w,h,x,y);
     ownDifference.Add((float)((center-Sample(analysis.Preview,w,h,x-uy*separation,y+ux*separation))/analysis.Noise));
     crossDifference.Add((float)((center-Sample(analysis.Preview,w,h,x+uy*separation,y-ux*separation))/analysis.Noise));
    }
    if(ownDifference.Count<8)continue;
    double a=Median(ownDifference.ToArray()),b=Median(crossDifference.ToArray());
    double major=Math.Max(a,b),minor=Math.Min(a,b);
    // With medians a=2.0 and b=0.4, the difference is 1.6, above 1.5, and .4 is below .35×2, so
    // this separation counts as a step.
    if(major-minor>1.5 && minor<.35*major)stepCount++;
   }
   return stepCount>=2;
  }
  /// <summary>
  /// True when two long strong groups lie parallel to this group at clearly different lateral
  /// offsets, within the far distance and overlapping its span.
  /// </summary>
  private static bool HasParallelFlightSupport(MaskGroup group,List<MaskGroup> groups,
   Analysis analysis,Settings settings){
   double length=AxisLength(group.Axis),ux=(group.Axis.X2-group.Axis.X1)/length,uy=(group.Axis.Y2-group.Axis.Y1)/length;
   var lateralEdges=new List<double[]>();
   foreach(var other in groups.Where(g=>g!=group&&g.Strong&&g.Runs.Any(r=>r[1]-r[0]>=700))){
    double otherLength=AxisLength(other.Axis);
    double dot=Math.Abs(((other.Axis.X2-other.Axis.X1)*ux+(other.Axis.Y2-other.Axis.Y1)*uy)/otherLength);
    if(dot<.998)continue;
    double mx=(other.Axis.X1+other.Axis.X2)/2,my=(other.Axis.Y1+other.Axis.Y2)/2;
    double normal=(mx-group.Axis.X1)*-uy+(my-group.Axis.Y1)*ux;
    double along=(mx-group.Axis.X1)*ux+(my-group.Axis.Y1)*uy;
    if(Math.Abs(normal)>Math.Max(200,Math.Min(analysis.Width,analysis.Height)*.13)
     || along<-otherLength/2-200 || along>length+otherLength/2+200)continue;
    double radius=Median(other.Parts.Select(p=>(float)Math.Max(1.2,p.Radius-settings.Margin)).ToArray());
    // Two partners count as distinct when their signed offsets differ by at least max(6×Bin, the
    // sum of their median profile radii).
    if(lateralEdges.Any(edge=>Math.Abs(edge[0]-normal)>=Math.Max(6*analysis.Bin,edge[1]+radius)))
     return true;
    lateralEdges.Add(new[]{normal,radius});
   }return false;
  }
  /// <summary>
  /// Groups all mask parts greedily, longest first, into collinear groups. The axis is refitted
  /// after each addition, and each group is owned by the trail of its first, longest part.
  /// </summary>
  private static List<MaskGroup> CollectMaskGroups(Analysis analysis,CancellationToken token){
   var groups=new List<MaskGroup>();
   double maximumOffset=Math.Max(2,1.8*analysis.Bin);
   foreach(var item in analysis.Trails.SelectMany(t=>t.MaskParts.Select(p=>new{Owner=t,Part=p}))
    .OrderByDescending(p=>AxisLength(p.Part)).ToList()){
    token.ThrowIfCancellationRequested();
    var part=item.Part; double length=AxisLength(part); if(length<1)continue;
    MaskGroup selected=null;
    foreach(var group in groups){
     var axis=group.Axis; double axisLength=AxisLength(axis);
     double ux=(axis.X2-axis.X1)/axisLength,uy=(axis.Y2-axis.Y1)/axisLength;
     double dot=Math.Abs(((part.X2-part.X1)*ux+(part.Y2-part.Y1)*uy)/length);
     double offset1=Math.Abs((part.X1-axis.X1)*-uy+(part.Y1-axis.Y1)*ux);
     double offset2=Math.Abs((part.X2-axis.X1)*-uy+(part.Y2-axis.Y1)*ux);
     // A part joins the first group whose axis is parallel within |cos|≥.9997 (about 1.4°) and
     // whose line lies within max(2, 1.8×Bin) of both ends of the part. Parts shorter than one
     // pixel were skipped above.
     if(dot<.9997 || Math.Max(offset1,offset2)>maximumOffset)continue;
     selected=group;break;
    }
    if(selected==null){
     selected=new MaskGroup{Axis=part.Clone(),Owner=item.Owner}; groups.Add(selected);
    }
    selected.Parts.Add(part); FitGroupAxis(selected);
   }
   return groups;
  }
  /// <summary>
  /// Narrows isolated wide parts inside long groups back toward the group's typical width. Groups
  /// next to a parallel strong neighbour are left alone, as are parts near saturated or very bright
  /// exempt parts. A part is narrowed only when it has narrow seed parts on both sides.
  /// </summary>
  private static void StabilizeWidths(Analysis analysis,Settings settings,CancellationToken token){
   var groups=CollectMaskGroups(analysis,token);
   foreach(var group in groups){
    group.Runs=GeometryRuns(group,analysis.Bin,settings.Margin);
    // Strong here means a run of at least 700 pixels that is at least six times its width. Only
    // these groups can make another group a skyline.
    group.Strong=group.Runs.Any(r=>r[1]-r[0]>=700 && r[1]-r[0]>=6*r[2]);
   }
   foreach(var group in groups){
    token.ThrowIfCancellationRequested();
    if(AxisLength(group.Axis)<1400 || group.Runs.Sum(r=>r[1]-r[0])<700)continue;
    var axis=group.Axis; double length=AxisLength(axis);
    double ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
    double width=LengthQuantile(group.Parts,p=>Math.Max(1.2,p.Radius-settings.Margin),.25);
    bool skyline=false;
    foreach(var horizon in groups.Where(g=>g!=group&&g.Strong)){
     double otherLength=AxisLength(horizon.Axis);
     double dot=Math.Abs(((horizon.Axis.X2-horizon.Axis.X1)*ux+(horizon.Axis.Y2-horizon.Axis.Y1)*uy)/otherLength);
     double mx=(horizon.Axis.X1+horizon.Axis.X2)/2,my=(horizon.Axis.Y1+horizon.Axis.Y2)/2;
     double normal=Math.Abs((mx-group.Axis.X1)*-uy+(my-group.Axis.Y1)*ux);
     double along=(mx-group.Axis.X1)*ux+(my-group.Axis.Y1)*uy;
     // A parallel strong group whose midpoint lies between max(6×Bin, 2×(width+Margin)) and the
     // far distance to the side, and overlaps along, makes this group a skyline. Skylines are
     // skipped.
     if(dot>=.998 && normal>=Math.Max(6*analysis.Bin,2*(width+settings.Margin))
      && normal<=Math.Max(200,Math.Min(analysis.Width,analysis.Height)*.13)
      && along>=-otherLength/2 && along<=length+otherLength/2){skyline=true;break;}
    }
    if(skyline)continue;
    // Seeds are long parts with a measured core and a profile no wider than 1.5×the width. At
    // least two are needed to bracket a wide part.
    var seed=group.Parts.Where(p=>AxisLength(p)>=Math.Max(64,20*analysis.Bin)
     && p.CoreSignal>0 && p.Radius-settings.Margin<=1.5*width).ToList();
    if(seed.Count<2)continue;
    double signal=LengthQuantile(seed,p=>p.CoreSignal,.5);
    // signal is the length-weighted median core signal of the seeds. Saturated parts, or parts
    // with more than twice that signal, exempt themselves and their neighbourhood.
    var exemptions=group.Parts.Where(p=>p.Saturated || p.CoreSignal>2*signal).ToList();
    foreach(var part in group.Parts){
     double profile=part.Radius-settings.Margin;
     // Only parts wider than max(1.8×width, width+3×Bin) that are not exempt are candidates for
     // narrowing.
     if(part.Saturated || profile<=Math.Max(1.8*width,width+3*analysis.Bin) || part.CoreSignal>2*signal)continue;
     var center=Tuple.Create((part.X1+part.X2)/2-axis.X1,(part.Y1+part.Y2)/2-axis.Y1);
     double position=center.Item1*ux+center.Item2*uy;
     bool before=false,after=false;
     foreach(var peak in seed){
      double along=(peak.X1+peak.X2)/2-axis.X1,across=(peak.Y1+peak.Y2)/2-axis.Y1;
      double q=along*ux+across*uy;
      if(q<position)before=true;if(q>position)after=true;
     }
     // A part is narrowed only when seeds lie on both sides of it along the axis and no exempt
     // part has its centre within .75×their combined length.
     if(!before || !after || exemptions.Any(p=>Math.Abs(
      ((p.X1+p.X2)/2-axis.X1)*ux+((p.Y1+p.Y2)/2-axis.Y1)*uy-position)
      <=.75*(AxisLength(part)+AxisLength(p))))continue;
     // With width 2, Bin 2 and Margin 3, a part wider than 8 has its radius capped at max(3,
     // 4)+3=7.
     part.Radius=Math.Min(part.Radius,Math.Max(1.5*width,2*analysis.Bin)+settings.Margin);
    }
   }
   // Radii may have shrunk, so each trail's overall Radius is recomputed from its segments.
   foreach(var track in analysis.Trails)
    track.Radius=track.Segments.Max(p=>p.Radius);
  }
  /// <summary>
  /// Returns the selector value at a length-weighted quantile, with each part weighing at least 1.
  /// Radii 2, 3 and 5 at lengths 100, 300 and 100 with q=.35 give a target of 175, reached by the
  /// second part, so the result is 3. An empty input gives 0.
  /// </summary>
  private static double LengthQuantile(IEnumerable<Trail> parts,Func<Trail,double> selector,double quantile){
   var sorted=parts.OrderBy(selector).ToList();
   if(sorted.Count==0)return 0;
   double target=quantile*sorted.Sum(p=>Math.Max(1,AxisLength(p)));double cumulative=0;
   foreach(var part in sorted){
    cumulative+=Math.Max(1,AxisLength(part));
    if(cumulative>=target)return selector(part);
   }
   return selector(sorted[sorted.Count-1]);
  }
  /// <summary>
  /// Takes the median of the residual, in noise units, at star-free points spaced 2×Bin apart along
  /// every run. Fewer than 12 points give 0.
  /// </summary>
  private static double GroupContrast(MaskGroup group,Analysis analysis,float[] image,bool[] stars){
   var values=new List<float>();
   var axis=group.Axis; double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   foreach(var run in group.Runs)
    for(double d=run[0];d<=run[1];d+=analysis.Bin*2){
     double x=(axis.X1+ux*d+.5)/analysis.Bin-.5,y=(axis.Y1+uy*d+.5)/analysis.Bin-.5;
     if(!IsStar(stars,analysis.PreviewWidth,analysis.PreviewHeight,x,y))
      values.Add((float)(Sample(image,analysis.PreviewWidth,analysis.PreviewHeight,x,y)/analysis.Noise));
    }
   return values.Count<12?0:Median(values.ToArray());
  }
  /// <summary>
  /// Projects each part onto the group axis as {start, end, width}, with width 2×profile radius+6.
  /// It merges intervals sorted by start and returns the merged runs.
  /// </summary>
  private static List<double[]> GeometryRuns(MaskGroup group,int bin,int margin){
   var axis=group.Axis; double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   var intervals=group.Parts.Select(p=>{
    double a=(p.X1-axis.X1)*ux+(p.Y1-axis.Y1)*uy,b=(p.X2-axis.X1)*ux+(p.Y2-axis.Y1)*uy;
    return new[]{Math.Min(a,b),Math.Max(a,b),2*Math.Max(1.2,p.Radius-margin)+6};
   }).OrderBy(p=>p[0]).ToList();
   var merged=new List<double[]>();var radii=new List<double>();double start=0,end=0;
   foreach(var item in intervals){
    // A new run starts when a part begins more than 2×bin beyond the current end, so small gaps
    // are bridged.
    if(radii.Count>0 && item[0]>end+2*bin){
     // A run's width is the upper 75th percentile of its members. Widths 8, 10, 12 and 20 select
     // index ceil(2.25)=3, which is 20.
     radii.Sort();merged.Add(new[]{start,end,radii[(int)Math.Ceiling((radii.Count-1)*.75)]});
     radii.Clear();
    }
    if(radii.Count==0){start=item[0];end=item[1];}
    end=Math.Max(end,item[1]);radii.Add(item[2]);
   }
   if(radii.Count>0){radii.Sort();merged.Add(new[]{start,end,radii[(int)Math.Ceiling((radii.Count-1)*.75)]});}
   return merged;
  }
  /// <summary>
  /// Returns the fraction of probes, one per Bin of axis length, that fall off the star mask. A
  /// zero-length span still uses one probe.
  /// </summary>
  private static double ClearFraction(Trail axis,double first,double last,Analysis analysis,bool[] stars){
   double length=AxisLength(axis),ux=(axis.X2-axis.X1)/length,uy=(axis.Y2-axis.Y1)/length;
   int probeCount=Math.Max(1,(int)Math.Ceiling((last-first)/analysis.Bin)),clear=0;
   for(int i=0;i<probeCount;i++){
    double d=first+(last-first)*(i+.5)/probeCount,x=(axis.X1+ux*d+.5)/analysis.Bin-.5,y=(axis.Y1+uy*d+.5)/analysis.Bin-.5;
    if(!IsStar(stars,analysis.PreviewWidth,analysis.PreviewHeight,x,y))clear++;
   }
   return (double)clear/probeCount;
  }
  // Recover a fine ridge that is continuous but too weak to form its own
  // line in the primary scan.
  private static void RecoverFaintContinuous(FitsImage fits,Analysis analysis,float[] image,bool[] stars,
   List<StarSource> sources,double noise,double median,Settings settings,ParallelOptions options){
   // Masks everything already detected, with 2 extra preview pixels of radius, and the stars. It
   // looks for elongated components just above 1.4 noise in what remains and accepts up to 8 Hough
   // lines. Each must pass FaintContinuity and must not be a stellar spike.
   var token=options.CancellationToken;
   int w=analysis.PreviewWidth,h=analysis.PreviewHeight,bin=analysis.Bin;
   // Existing mask parts are converted to preview coordinates, and their radii are widened by 2
   // preview pixels, so the edges of existing masks cannot seed new lines.
   var covered=analysis.Trails.SelectMany(t=>t.MaskParts).Select(p=>new Trail{
    X1=(p.X1+.5)/bin-.5,Y1=(p.Y1+.5)/bin-.5,X2=(p.X2+.5)/bin-.5,
    Y2=(p.Y2+.5)/bin-.5,Radius=p.Radius/bin+2}).ToList();
   var maskedPreview=FitsImage.RasterMask(w,h,covered,token);
   var faint=new bool[image.Length];
   // The faint mask uses the same residual median and noise as the primary detection, at a fixed
   // 1.4-sigma level.
   for(int i=0;i<faint.Length;i++)faint[i]=!maskedPreview[i] && !stars[i]
    && image[i]>median+noise*1.4;
   // A fresh Settings object carries Sensitivity 10 and the caller's MinLength and Margin. Every
   // other field keeps its default.
   var faintSettings=new Settings{Sensitivity=10,MinLength=settings.MinLength,Margin=settings.Margin};
   var points=LinearComponents(faint,w,h,faintSettings,token);
   if(points.Count<28)return;
   var accepted=new List<Trail>();
   foreach(var peak in Hough(points,w,h,options)){
    token.ThrowIfCancellationRequested();
    // Faint lines must span at least 160 preview pixels, or MinLength in preview pixels if that is
    // longer.
    var track=Refine(points,peak,w,h,Math.Max(160,(double)settings.MinLength/analysis.Bin));
    if(track==null || accepted.Any(t=>SameTrack(t,track))
     || !FaintContinuity(image,w,h,stars,track,noise,settings)
     || IsStellarSpike(track,sources,image,w,h,1,noise))continue;
    // FaintContinuity has already trimmed the track, so the trimmed preview-coordinate copy is
    // kept for the duplicate checks.
    accepted.Add(track.Clone());
    double dx=track.X2-track.X1,dy=track.Y2-track.Y1,length=AxisLength(track);
    double ux=dx/length,uy=dy/length;
    points.RemoveAll(p=>Math.Abs((p.X-track.X1)*-uy+(p.Y-track.Y1)*ux)<3.5);
    MapToOriginal(track,analysis.Bin);track.StableRidge=true;
    track.Segments=AdaptiveMasks(fits,track,noise*analysis.Bin,analysis.Bin,settings,stars,w,h,token,true);
    track.Radius=track.Segments.Max(t=>t.Radius);track.VisibleSections=1;
    analysis.Trails.Add(track);
    if(accepted.Count>=8)break;
   }
  }
  // Confirm a line over its whole small-scale window grid. At least 85% of valid
  // windows must exceed zero, so a faint hit nearby cannot validate two otherwise
  // unrelated bright windows.
  private static bool FaintContinuity(float[] image,int w,int h,bool[] stars,Trail track,
   double noise,Settings settings){
   // Scores the line in windows of about 20 preview pixels against a 4.5-pixel pedestal. It
   // requires many valid windows, most of them positive, with enough mean and significance. On
   // success it trims the track to its first and last positive windows.
   double length=AxisLength(track),ux=(track.X2-track.X1)/length,uy=(track.Y2-track.Y1)/length;
   // windowCount is the floor of length/20. Any window with fewer than 8 valid samples is left out
   // of the evidence.
   int windowCount=(int)(length/20); int goodCount=0; var evidence=new List<double>();
   int first=-1,last=-1;
   for(int window=0;window<windowCount;window++){
    double sum=0;int valid=0;
    for(int i=0;i<20;i++){
     double t=(window*20+i+.5)/(windowCount*20.0);
     double x=track.X1+(track.X2-track.X1)*t,y=track.Y1+(track.Y2-track.Y1)*t;
     if(x<6||y<6||x>=w-7||y>=h-7||IsStar(stars,w,h,x,y)
      || IsStar(stars,w,h,x-uy*4.5,y+ux*4.5)||IsStar(stars,w,h,x+uy*4.5,y-ux*4.5))continue;
     double axial=.5*Sample(image,w,h,x,y)+.25*(Sample(image,w,h,x-uy*.6,y+ux*.6)+Sample(image,w,h,x+uy*.6,y-ux*.6));
     double pedestal=.5*(Sample(image,w,h,x-uy*4.5,y+ux*4.5)+Sample(image,w,h,x+uy*4.5,y-ux*4.5));
     sum+=Math.Max(-3,Math.Min(3,(axial-pedestal)/noise));valid++;
    }
    if(valid<8)continue;
    double value=sum/valid;evidence.Add(value);
    if(value>0){
     goodCount++;
     if(first<0)first=window;
     last=window;
    }
   }
   // At least 8 evidence windows are required, 85% of them positive, and the evidence windows must
   // be at least 40% of all windows.
   if(evidence.Count<8 || goodCount<evidence.Count*.85 || evidence.Count<windowCount*.4)return false;
   double average=evidence.Average();
   double variance=evidence.Average(v=>(v-average)*(v-average));
   // Variance is floored at .04. With 20 windows and low variance, snr=average×√20/.2, so reaching
   // 8 needs an average of at least .358.
   double snr=average*Math.Sqrt(evidence.Count)/Math.Sqrt(Math.Max(.04,variance));
   if(average<.18 || snr<8+2*settings.Conservatism)return false;
   // Trim unsupported ends of the small windows.
   double oldx=track.X1,oldy=track.Y1,dx=track.X2-oldx,dy=track.Y2-oldy;
   // The ends move to the start of the first positive window and the end of the last, so quiet
   // tails are cut off.
   track.X1=oldx+dx*first/windowCount;track.Y1=oldy+dy*first/windowCount;
   track.X2=oldx+dx*(last+1)/windowCount;track.Y2=oldy+dy*(last+1)/windowCount;
   return true;
  }
  /// <summary>
  /// Maps preview pixel centres to original pixel coordinates. With bin 2, preview 10 becomes 20.5,
  /// midway between original pixels 20 and 21. The inverse elsewhere is (x+.5)/bin-.5.
  /// </summary>
  private static void MapToOriginal(Trail t,int bin){
   t.X1=(t.X1+.5)*bin-.5;t.X2=(t.X2+.5)*bin-.5;
   t.Y1=(t.Y1+.5)*bin-.5;t.Y2=(t.Y2+.5)*bin-.5;
  }
  /// <summary>
  /// Splits the candidate pixels along a track into runs separated by more than 5.5 pixels. Runs of
  /// 8 or more roughly aligned points are fitted, grown at both ends and validated, and returned as
  /// sections in preview coordinates.
  /// </summary>
  private static List<Trail> VisibleSections(float[] image,int w,int h,Trail track,List<Point> points,double noise,Settings settings,bool[] stars,CancellationToken token){
   double dx=track.X2-track.X1,dy=track.Y2-track.Y1,len=Math.Sqrt(dx*dx+dy*dy);
   double ux=dx/len,uy=dy/len,nx=-uy,ny=ux;
   // Points must lie within 2.4 pixels of the track and have a component direction that allows
   // this orientation. They are sorted by their position along the track.
   var line=points.Where(p=>Math.Abs((p.X-track.X1)*nx+(p.Y-track.Y1)*ny)<2.4
      &&Math.Abs(p.NX*nx+p.NY*ny)>=p.CosTolerance)
     .OrderBy(p=>(p.X-track.X1)*ux+(p.Y-track.Y1)*uy).ToList();
   var result=new List<Trail>();int start=0;
   for(int i=1;i<=line.Count;i++){
    token.ThrowIfCancellationRequested();
    if(i<line.Count){
     var a=line[i-1];var b=line[i];
     // Consecutive points 5.5 pixels apart or less belong to the same run. The extra iteration at
     // i==line.Count closes the last run.
     if((b.X-a.X)*ux+(b.Y-a.Y)*uy<=5.5)continue;
    }
    // Runs with fewer than 8 points are dropped, and the next run starts at i.
    int count=i-start; if(count<8){start=i;continue;}
    double cx=0,cy=0;for(int j=start;j<i;j++){cx+=line[j].X;cy+=line[j].Y;}cx/=count;cy/=count;
    double sxx=0,syy=0,sxy=0;
    for(int j=start;j<i;j++){double px=line[j].X-cx,py=line[j].Y-cy;sxx+=px*px;syy+=py*py;sxy+=px*py;}
    double angle=.5*Math.Atan2(2*sxy,sxx-syy);double vx=Math.Cos(angle),vy=Math.Sin(angle);
    if(vx*ux+vy*uy<0){vx=-vx;vy=-vy;}
    // The run's fitted direction must agree with the track within |cos|≥.985, about 10°.
    if(Math.Abs(vx*ux+vy*uy)<.985){start=i;continue;}
    // Interior masks use one global line; short sections keep their own angle.
    if(len>=500){vx=ux;vy=uy;}
    double s0=double.PositiveInfinity,s1=double.NegativeInfinity;
    for(int j=start;j<i;j++){
     double s=(line[j].X-cx)*vx+(line[j].Y-cy)*vy;
     s0=Math.Min(s0,s);s1=Math.Max(s1,s);
    }
    // Runs shorter than 5+3×Conservatism pixels along the line are rejected before they are grown.
    if(s1-s0<5+3*settings.Conservatism){start=i;continue;}
    double perpendicularX=-vy,perpendicularY=vx;
    // GrowEnd moves each end outward while the local contrast holds and adds one pixel past the
    // last supported step.
    s0=GrowEnd(image,w,h,cx,cy,vx,vy,perpendicularX,perpendicularY,s0,-1,noise,settings);
    s1=GrowEnd(image,w,h,cx,cy,vx,vy,perpendicularX,perpendicularY,s1,1,noise,settings);
    var part=new Trail{X1=cx+vx*s0,Y1=cy+vy*s0,X2=cx+vx*s1,Y2=cy+vy*s1,Support=count};
    if(ValidateProfile(image,w,h,part,noise,settings,stars)) result.Add(part);
    start=i;
   }
   return result;
  }
  /// <summary>
  /// Steps outward from end one pixel at a time, up to maxSteps. Each step averages five axial
  /// samples of centre minus the mean of the samples 5 pixels to each side. It returns the last
  /// supported position plus one pixel, or end plus one when no step passes.
  /// </summary>
  private static double GrowEnd(float[] image,int w,int h,double mx,double my,double ux,double uy,double nx,double ny,double end,int direction,double noise,Settings settings,int maxSteps=18){
   double best=end; int quiet=0;
   for(int step=1;step<=maxSteps;step++){
    double s=end+direction*step,x=mx+ux*s,y=my+uy*s;
    if(x<1||y<1||x>=w-2||y>=h-2)break;
    double local=0;
    for(int k=-2;k<=2;k++){
     double xx=x+k*ux,yy=y+k*uy;
     local+=Sample(image,w,h,xx,yy)-.5*(Sample(image,w,h,xx+nx*5,yy+ny*5)+Sample(image,w,h,xx-nx*5,yy-ny*5));
    }
    // Three unsupported steps in a row stop the growth, so gaps of one or two pixels are crossed.
    if(local/5>noise*(.6+.9*settings.Conservatism)){best=s;quiet=0;}else if(++quiet>=3)break;
   }
   return best+direction;
  }
  /// <summary>
  /// Checks each gap between consecutive sections of a track. A gap is bridged when probes across
  /// it are mostly positive with no long negative stretch, or when a short gap is almost entirely
  /// hidden by stars. Bridging segments reach one pixel into each neighbouring section.
  /// </summary>
  private static List<Trail> ContinuousGaps(float[] image,int w,int h,Trail track,List<Trail> sections,double noise,Settings settings,bool[] stars,List<StarSource> sources){
   var result=new List<Trail>(); double dx=track.X2-track.X1,dy=track.Y2-track.Y1,len=Math.Sqrt(dx*dx+dy*dy),ux=dx/len,uy=dy/len;
   var ordered=sections.Select(t=>new{Part=t,Low=Math.Min((t.X1-track.X1)*ux+(t.Y1-track.Y1)*uy,(t.X2-track.X1)*ux+(t.Y2-track.Y1)*uy),High=Math.Max((t.X1-track.X1)*ux+(t.Y1-track.Y1)*uy,(t.X2-track.X1)*ux+(t.Y2-track.Y1)*uy)}).OrderBy(t=>t.Low).ToList();
   for(int idx=1;idx<ordered.Count;idx++){
    var a=ordered[idx-1];var b=ordered[idx];
    double gap=b.Low-a.High;
    // Overlapping or touching sections (gap ≤1) and gaps longer than 1100 preview pixels are not
    // bridged.
    if(gap<=1||gap>1100) continue;
    double amx=(a.Part.X1+a.Part.X2)/2,amy=(a.Part.Y1+a.Part.Y2)/2;
    double bmx=(b.Part.X1+b.Part.X2)/2,bmy=(b.Part.Y1+b.Part.Y2)/2;
    double na=(amx-track.X1)*-uy+(amy-track.Y1)*ux,nb=(bmx-track.X1)*-uy+(bmy-track.Y1)*ux;
    // The two sections must sit within 3 pixels of each other across the track, or they are
    // treated as different lines.
    if(Math.Abs(na-nb)>3){ continue; }
    // Stars with rays near the gap get an exclusion disc of 3 times their radius, clamped to
    // 16..80 pixels.
    var localStars=sources.Where(star=>{
        double margin=Math.Max(16,Math.Min(80,star.Radius*3));
        double along=(star.X-track.X1)*ux+(star.Y-track.Y1)*uy;
        double across=(star.X-track.X1)*-uy+(star.Y-track.Y1)*ux;
        return along>=a.High-margin && along<=b.Low+margin
         && Math.Abs(across-(na+nb)/2)<=margin+3;
       })
      .Where(star=>HasStellarRays(image,w,h,star,noise))
      .ToList();
    // There is roughly one probe per pixel of gap, with at least 8. The lateral offset is
    // interpolated linearly between the two sections.
    int probeCount=Math.Max(8,(int)Math.Ceiling(gap)),positive=0,completed=0,invalid=0,invalidRun=0,maxInvalidRun=0;
    for(int i=0;i<probeCount;i++){
     double f=(i+.5)/probeCount;
     double axial=a.High+f*gap;
     double transverse=na*(1-f)+nb*f;
     double x=track.X1+ux*axial-uy*transverse;
     double y=track.Y1+uy*axial+ux*transverse;
     if(x<7||y<7||x>=w-8||y>=h-8)continue;
     // Probes inside a ray-star disc, or on the star mask at the probe or 2 pixels along it, count
     // as invalid and reset the negative-run count.
     bool starWindow=localStars.Any(star=>(x-star.X)*(x-star.X)+(y-star.Y)*(y-star.Y)<=Math.Pow(Math.Max(16,Math.Min(80,star.Radius*3)),2))
      || IsStar(stars,w,h,x,y)|| IsStar(stars,w,h,x+ux*2,y+uy*2) || IsStar(stars,w,h,x-ux*2,y-uy*2);
     if(starWindow){invalid++;invalidRun=0;continue;}
     var samples=new float[7];var left=new float[7];var right=new float[7];
     for(int k=-3;k<=3;k++)
     {
      double xx=x+ux*k,yy=y+uy*k;
      float center=(float)Math.Max(Sample(image,w,h,xx,yy),
       Math.Max(Sample(image,w,h,xx-uy*.6,yy+ux*.6),Sample(image,w,h,xx+uy*.6,yy-ux*.6)));
      samples[k+3]=center;
      left[k+3]=(float)Sample(image,w,h,xx-uy*4.5,yy+ux*4.5);
      right[k+3]=(float)Sample(image,w,h,xx+uy*4.5,yy-ux*4.5);
     }
     bool leftStar=IsStar(stars,w,h,x-uy*4.5,y+ux*4.5);
     bool rightStar=IsStar(stars,w,h,x+uy*4.5,y-ux*4.5);
     // When one side sample falls on a star, only the other side forms the pedestal. When both do,
     // the pedestal is 0.
     double pedestal=leftStar&&rightStar?0
      :leftStar?Median(right)
      :rightStar?Median(left):.5*(Median(left)+Median(right));
     double value=Median(samples)-pedestal;
     completed++;
     // A probe is positive above noise×max(.65, .4×EvidenceLevel). Other probes lengthen the
     // current negative run.
     if(value>noise*Math.Max(.65,settings.EvidenceLevel*.4)){positive++;invalidRun=0;}
     else {invalidRun++;maxInvalidRun=Math.Max(maxInvalidRun,invalidRun);}
    }
    // For 100 completed probes, at least 82 must be positive and no negative run may exceed 8.
    bool continuous=completed>=8 && positive>=completed*.82d && maxInvalidRun<=Math.Max(6,completed*.08);
    // A gap of at most 80 pixels with 90% of its probes hidden by stars is bridged without
    // evidence.
    bool dense=gap<=80 && invalid>=probeCount*.9;
    if(continuous||dense)
     result.Add(new Trail{X1=track.X1+ux*(a.High-1)-uy*na,Y1=track.Y1+uy*(a.High-1)+ux*na,
      X2=track.X1+ux*(b.Low+1)-uy*nb,Y2=track.Y1+uy*(b.Low+1)+ux*nb});
   }
   return result;
  }
  // Build complete local tracks (including acceptable short gaps), join their
  // masks, and place a complete adaptive width profile in every acceptable gap.
  private static void RepairVisibleGaps(FitsImage fits,Analysis analysis,float[] image,bool[] stars,List<StarSource> sources,Settings settings,CancellationToken token){
   // Regroups all mask parts in preview coordinates, merges collinear groups, and asks
   // ContinuousGaps which gaps to bridge. Each bridge is measured at full resolution, widened to
   // at least the group's narrowest radius and added to the group owner's segments.
   var groups=new List<MaskGroup>();
   int bin=analysis.Bin;
   foreach(var track in analysis.Trails)foreach(var raw in track.MaskParts){
    var part=raw.Clone();part.Segments=null;
    // Parts are cloned into preview coordinates, so the grouping never changes the trail masks
    // themselves. Parts shorter than 8 preview pixels are skipped.
    part.X1=(part.X1+.5)/bin-.5;part.X2=(part.X2+.5)/bin-.5;
    part.Y1=(part.Y1+.5)/bin-.5;part.Y2=(part.Y2+.5)/bin-.5;
    double ix=part.X2-part.X1,iy=part.Y2-part.Y1,ilen=Math.Sqrt(ix*ix+iy*iy);
    if(ilen<8)continue;
    MaskGroup selected=null;
    foreach(var group in groups){
     double gx=group.Axis.X2-group.Axis.X1,gy=group.Axis.Y2-group.Axis.Y1;
     double glen=Math.Sqrt(gx*gx+gy*gy);
     if(Math.Abs((ix*gx+iy*gy)/(ilen*glen))<.9997)continue;
     double d1=Math.Abs((part.X1-group.Axis.X1)*-gy+(part.Y1-group.Axis.Y1)*gx)/glen;
     double d2=Math.Abs((part.X2-group.Axis.X1)*-gy+(part.Y2-group.Axis.Y1)*gx)/glen;
     if(Math.Max(d1,d2)<=1.8){selected=group;break;}
    }
    if(selected==null){
     selected=new MaskGroup{Axis=part.Clone(),Owner=track,
      Radius=raw.Radius}; groups.Add(selected);
    }
    // The group Radius keeps the smallest original-pixel radius of its members. It is the floor
    // for the bridge widths.
    selected.Radius=Math.Min(selected.Radius,raw.Radius);
    selected.Parts.Add(part);FitGroupAxis(selected);
   }
   // j runs downward, so RemoveAt(j) never skips a group. The merged parts always go into the
   // earlier group, which keeps its Owner.
   for(int i=0;i<groups.Count;i++)for(int j=groups.Count-1;j>i;j--){
    var first=groups[i];var second=groups[j];
    var longer=AxisLength(first.Axis)>=AxisLength(second.Axis)?first:second;
    var shorter=ReferenceEquals(longer,first)?second:first;
    if(!CollinearGroup(longer.Axis,shorter.Axis))continue;
    first.Parts.AddRange(second.Parts);first.Radius=Math.Min(first.Radius,second.Radius);
    FitGroupAxis(first);groups.RemoveAt(j);
   }
   // A group needs at least two parts to have a gap.
   foreach(var group in groups){
    token.ThrowIfCancellationRequested();if(group.Parts.Count<2)continue;
    var gaps=ContinuousGaps(image,analysis.PreviewWidth,analysis.PreviewHeight,
     group.Axis,group.Parts,analysis.Noise,settings,stars,sources);
    foreach(var gap in gaps){
     MapToOriginal(gap,bin);
     var additions=AdaptiveMasks(fits,gap,analysis.Noise*bin,bin,settings,stars,
      analysis.PreviewWidth,analysis.PreviewHeight,token,
      group.Parts.Any(p=>p.StableRidge),12);
     // Bridges are at least as wide as the group's narrowest part, so they match the sections
     // around them.
     foreach(var added in additions)added.Radius=Math.Max(added.Radius,group.Radius);
     group.Owner.Segments.AddRange(additions);
    }
   }
  }
  private static double AxisLength(Trail axis) { return Math.Sqrt(Math.Pow(axis.X2-axis.X1,2)+Math.Pow(axis.Y2-axis.Y1,2)); }
  /// <summary>
  /// True when b is parallel to a within |cos|≥.9997 and both of b's ends lie within 1.8 pixels of
  /// a's line.
  /// </summary>
  private static bool CollinearGroup(Trail a,Trail b){
   double ax=a.X2-a.X1,ay=a.Y2-a.Y1,al=AxisLength(a);
   double bx=b.X2-b.X1,by=b.Y2-b.Y1,bl=AxisLength(b);
   if(Math.Abs((ax*bx+ay*by)/(al*bl))<.9997)return false;
   double d1=Math.Abs((b.X1-a.X1)*-ay+(b.Y1-a.Y1)*ax)/al;
   double d2=Math.Abs((b.X2-a.X1)*-ay+(b.Y2-a.Y1)*ax)/al;
   return Math.Max(d1,d2)<=1.8;
  }
  /// <summary>
  /// Fits a line through all part endpoints. It uses their centroid and principal direction from
  /// second moments, and spans the extreme projections of the endpoints.
  /// </summary>
  private static void FitGroupAxis(MaskGroup group){
   double cx=0,cy=0;int count=group.Parts.Count*2;
   foreach(var p in group.Parts){cx+=p.X1+p.X2;cy+=p.Y1+p.Y2;}
   cx/=count;cy/=count;
   double sxx=0,syy=0,sxy=0;
   foreach(var p in group.Parts)foreach(var e in new[]{new[]{p.X1,p.Y1},new[]{p.X2,p.Y2}}){
    double dx=e[0]-cx,dy=e[1]-cy;sxx+=dx*dx;syy+=dy*dy;sxy+=dx*dy;
   }
   double a=.5*Math.Atan2(2*sxy,sxx-syy);double ux=Math.Cos(a),uy=Math.Sin(a);
   double minimum=double.PositiveInfinity,maximum=double.NegativeInfinity;
   foreach(var p in group.Parts){
    double s1=(p.X1-cx)*ux+(p.Y1-cy)*uy,s2=(p.X2-cx)*ux+(p.Y2-cy)*uy;
    minimum=Math.Min(minimum,Math.Min(s1,s2));maximum=Math.Max(maximum,Math.Max(s1,s2));
   }
   group.Axis=new Trail{X1=cx+ux*minimum,Y1=cy+uy*minimum,X2=cx+ux*maximum,Y2=cy+uy*maximum};
  }
  // Aligned stellar cores form local diffraction lines.  A segment that starts,
  // ends, or is nearly contained in such a bright-star profile is stellar light
  // rather than a transient smear.
  private static bool IsStellarSpike(Trail track,List<StarSource> sources,float[] image,int w,int h,int bin,double noise,bool localSection=false){
   // Maps the track into preview coordinates. It tests stars lying on its line whose flanks along
   // the track fade as a profile does, and that are also bright in a direction more than about 20°
   // off the track.
   double x1=(track.X1+.5)/bin-.5,y1=(track.Y1+.5)/bin-.5;
   double x2=(track.X2+.5)/bin-.5,y2=(track.Y2+.5)/bin-.5;
   double dx=x2-x1,dy=y2-y1,len=Math.Sqrt(dx*dx+dy*dy);
   double ux=dx/len,uy=dy/len;
   foreach(var star in sources){
    // Tracks longer than min(500, max(140, 90×star radius)) are too long to be the spike of this
    // star.
    if(len>Math.Min(500,Math.Max(140,star.Radius*90)))continue;
    double t=(star.X-x1)*ux+(star.Y-y1)*uy;
    if(Math.Abs((star.X-x1)*-uy+(star.Y-y1)*ux)>Math.Max(2.5,star.Radius*.35))continue;
    double end=Math.Min(t,len-t);
    double inner=Math.Max(5,star.Radius+2);
    // localSection mode accepts bright stars (600 noise or more) at an end or just beyond one. The
    // probed reach is limited by the image border and by min(80, max(28, distance)).
    if(localSection){
     double distance=Math.Max(Math.Abs(t),Math.Abs(len-t));
     double reach=2*star.Radius+6;
     if(star.Peak<600*noise||distance>155||t<-reach||t>len+reach)continue;
     double borderDistanceX=Math.Min(star.X-6,w-7-star.X)/Math.Max(1e-8,Math.Abs(ux));
     double borderDistanceY=Math.Min(star.Y-6,h-7-star.Y)/Math.Max(1e-8,Math.Abs(uy));
     double reachLimit=Math.Min(80,Math.Max(28,distance));
     end=Math.Min(Math.Min(borderDistanceX,borderDistanceY),reachLimit);
    }else if(t<len*.18 || t>len*.82)continue;
    if(end<inner+10)continue;
    // The flank must remain continuous, bright enough, and decay.
    if(!RadialFalloff(image,w,h,star,ux,uy,inner,end,noise))continue;
    bool broadStar=false;
    // Probes 90 directions at 2° spacing, skipping those within |cos|>.94 of the track. Bright
    // light on both sides in any remaining direction marks a broad star.
    for(int trial=0;trial<180;trial+=2){
     double angle=trial*Math.PI/180,rx=Math.Cos(angle),ry=Math.Sin(angle);
     if(Math.Abs(rx*ux+ry*uy)>.94)continue;
     double limit=Math.Min(end,inner+28);
     double left=RadialMedian(image,w,h,star,rx,ry,inner,limit,1);
     double right=RadialMedian(image,w,h,star,rx,ry,inner,limit,-1);
     broadStar=Math.Min(left,right)>noise*1.6;
     if(broadStar)break;
    }
    if(broadStar) return true;
   }
   return false;
  }
  // A star with bright arms in at least two clearly different directions
  // counts as having diffraction rays.
  private static bool HasStellarRays(float[] image,int w,int h,StarSource star,double noise){
   // The result is cached in star.Spiky, so each star is measured at most once across all callers.
   if(star.Spiky!=null)return (bool)star.Spiky;
   double inner=Math.Max(6,star.Radius*1.5),outer=inner+28;
   var found=new List<double>();
   for(int trial=0;trial<180;trial+=2){
    double angle=trial*Math.PI/180,ux=Math.Cos(angle),uy=Math.Sin(angle);
    double left=RadialMedian(image,w,h,star,ux,uy,inner,outer,1);
    double right=RadialMedian(image,w,h,star,ux,uy,inner,outer,-1);
    if(Math.Min(left,right)<noise*1.6)continue;
    // Rays are found when two bright directions differ by more than about 20° (|cos|<.94).
    if(found.Any(old=>Math.Abs(Math.Cos(old-angle))<.94)){
     star.Spiky=true;return true;
    }
    found.Add(angle);
   }
   star.Spiky=false;return false;
  }
  private static bool RadialFalloff(float[] image,int w,int h,StarSource star,double ux,double uy,
   double begin,double end,double noise){
   // On both sides, the inner 35% of the band must reach 1.6 noise, exceed the outer 35% by a
   // factor (2 for stars of 1000 noise or more, else 2.3), and exceed it by 1.5 noise.
   double minimumRatio=star.Peak>=1000*noise?2:2.3;
   for(int sign=-1;sign<=1;sign+=2){
    double inner=RadialMedian(image,w,h,star,ux,uy,begin,begin+(end-begin)*.35,sign);
    double outer=RadialMedian(image,w,h,star,ux,uy,begin+(end-begin)*.65,end,sign);
    if(inner<noise*1.6 || inner<Math.Max(noise*.5,outer)*minimumRatio ||
     inner-outer<noise*1.5)return false;
   }
   return true;
  }
  private static double RadialMedian(float[] image,int w,int h,StarSource star,double ux,double uy,
   double begin,double end,int side){
   var values=new List<float>();
   for(int i=0;i<28;i++){
    // Takes 28 samples between begin and end on one side of the star. Each is the centre minus the
    // mean of the samples 4.5 pixels to each side. Fewer than 8 in-bounds samples return 0.
    double s=(begin+(end-begin)*(i+.5)/28)*side;
    double x=star.X+ux*s,y=star.Y+uy*s;
    if(x<6||y<6||x>=w-7||y>=h-7)continue;
    double center=Sample(image,w,h,x,y);
    double wing=.5*(Sample(image,w,h,x-uy*4.5,y+ux*4.5)+Sample(image,w,h,x+uy*4.5,y-ux*4.5));
    values.Add((float)(center-wing));
   }
   if(values.Count<8)return 0;
   return Median(values.ToArray());
  }
  /// <summary>
  /// Searches rectified strips around the track for nearby fragments. It covers each known section
  /// ±40 pixels, and at low sensitivity the whole trajectory. Thresholded cells are flood-filled
  /// into elongated components, and each is grown, validated and kept if it is new.
  /// </summary>
  private static List<Trail> NearbySections(float[] image,int w,int h,Trail track,List<Trail> flashes,double noise,Settings settings,bool[] stars,List<StarSource> sources,int bin,CancellationToken token){
   var result=new List<Trail>();
   double rx=track.X2-track.X1,ry=track.Y2-track.Y1,len=Math.Sqrt(rx*rx+ry*ry);
   double ux=rx/len,uy=ry/len,vx=-uy,vy=ux;
   var searchWindows=new List<SearchWindow>();
   foreach(var s in flashes){
    double s1=(s.X1-track.X1)*ux+(s.Y1-track.Y1)*uy,s2=(s.X2-track.X1)*ux+(s.Y2-track.Y1)*uy;
    // The window positions are measured along the track from its start, in preview pixels.
    searchWindows.Add(new SearchWindow{First=Math.Min(s1,s2)-40,Last=Math.Max(s1,s2)+40});
   }
   if(settings.Sensitivity<5){
    var extension=track.Clone();Extend(extension,w,h);
    double e0=(extension.X1-track.X1)*ux+(extension.Y1-track.Y1)*uy,e1=(extension.X2-track.X1)*ux+(extension.Y2-track.Y1)*uy;
    // Trajectory windows are 900 pixels long every 850 pixels, so neighbouring windows overlap by
    // 50.
    for(double s=Math.Min(e0,e1);s<Math.Max(e0,e1);s+=850)searchWindows.Add(new SearchWindow{
     First=s,Last=Math.Min(s+900,Math.Max(e0,e1)),AlongTrajectory=true});
   }
   foreach(var search in searchWindows){
    token.ThrowIfCancellationRequested();
    double first=search.First;
    int counts=Math.Min(1500,(int)Math.Ceiling(search.Last-search.First));
    int normalSpan=search.AlongTrajectory?41:101;
    if(counts<12)continue;
    // The grid has one-pixel steps both along (up to 1500) and across (101 cells, or 41 for
    // trajectory windows). Grid distances are therefore preview pixels.
    var data=new float[counts*normalSpan];
    var supported=new bool[data.Length];
    var window=new float[11];
    for(int nIndex=0;nIndex<normalSpan;nIndex++)for(int sIndex=0;sIndex<counts;sIndex++){
     double s=first+sIndex,normal=nIndex-normalSpan/2;
     double x=track.X1+s*ux+normal*vx,y=track.Y1+s*uy+normal*vy;
     if(x<6||y<6||x>=w-7||y>=h-7||IsStar(stars,w,h,x,y))continue;
     for(int o=-5;o<=5;o++)window[o+5]=(float)Sample(image,w,h,x+o*ux,y+o*uy);
     double value=Median(window);
     data[nIndex*counts+sIndex]=(float)value;
     // Each cell holds the median of 11 samples along the track, which suppresses single hot
     // pixels. Star cells and off-image cells stay 0 and unsupported.
     double axialThreshold=settings.Sensitivity<5?settings.Threshold:settings.NearbyThreshold;
     supported[nIndex*counts+sIndex]=value>noise*axialThreshold;
    }
    // The queue is sized to the whole grid, since one component can hold at most every cell.
    var queue=new int[supported.Length];
    for(int start=0;start<supported.Length;start++){
     if(!supported[start])continue;
     var part=new List<int>();int read=0,write=1;queue[0]=start;supported[start]=false;
     double sx=0,sy=0,sxx=0,syy=0,sxy=0,sum=0,maximum=0;
     while(read<write){
      int cell=queue[read++];
      int ns=cell%counts,nn=cell/counts;part.Add(cell);
      sx+=ns;sy+=nn;sxx+=(double)ns*ns;syy+=(double)nn*nn;sxy+=(double)ns*nn;
      sum+=data[cell];maximum=Math.Max(maximum,data[cell]);
      for(int y=Math.Max(0,nn-1);y<=Math.Min(normalSpan-1,nn+1);y++)
       for(int x=Math.Max(0,ns-1);x<=Math.Min(counts-1,ns+1);x++){
        int candidate=y*counts+x;
        if(supported[candidate]){supported[candidate]=false;queue[write++]=candidate;}
       }
     }
     int n=part.Count;
     double requiredMean=settings.Sensitivity<5?settings.Threshold:1+settings.Conservatism;
     double requiredMaximum=settings.Sensitivity<5?settings.Threshold*1.5:1.8+1.5*settings.Conservatism;
     // A component needs at least 24 cells and enough mean and peak values. The thresholds depend
     // on sensitivity.
     if(n<24 || sum/n<noise*requiredMean || maximum<noise*requiredMaximum)continue;
     double mx=sx/n,my=sy/n;
     double vxx=sxx/n-mx*mx,vyy=syy/n-my*my,vxy=sxy/n-mx*my;
     double angle=.5*Math.Atan2(2*vxy,vxx-vyy),ux0=Math.Cos(angle),uy0=Math.Sin(angle);
     if(Math.Abs(uy0)>.21)continue;  // honour the 12 degree loose-match cap
     double trace=Math.Sqrt((vxx-vyy)*(vxx-vyy)+4*vxy*vxy);
     // The eigenvalue ratio, regularised by .3, must reach 6 at low sensitivity and 2.7 otherwise.
     double crossRatio=((vxx+vyy+trace+.3)/Math.Max(.3,vxx+vyy-trace+.3));
     if(crossRatio<(settings.Sensitivity<5?6:2.7))continue;
     double minStep=double.PositiveInfinity,maxStep=double.NegativeInfinity;
     foreach(int cell in part){
      double ns=cell%counts,nn=cell/counts;
      double along=(ns-mx)*ux0+(nn-my)*uy0;
      minStep=Math.Min(minStep,along);maxStep=Math.Max(maxStep,along);
     }
     // Trajectory fragments must span MinLength in preview pixels, and at least 16. Fragments near
     // sections need only 10.
     double required=search.AlongTrajectory?Math.Max(16,(double)settings.MinLength/bin):10;
     if(maxStep-minStep<required)continue;
     // The component centroid and direction are rotated from grid coordinates back into preview
     // coordinates before the ends are grown.
     double sectionX=track.X1+(first+mx)*ux+(my-normalSpan/2)*vx;
     double sectionY=track.Y1+(first+mx)*uy+(my-normalSpan/2)*vy;
     double dirX=ux0*ux+uy0*vx,dirY=ux0*uy+uy0*vy;
     minStep=GrowEnd(image,w,h,sectionX,sectionY,dirX,dirY,-dirY,dirX,minStep,-1,noise,settings,
      search.AlongTrajectory?128:18);
     maxStep=GrowEnd(image,w,h,sectionX,sectionY,dirX,dirY,-dirY,dirX,maxStep,1,noise,settings,
      search.AlongTrajectory?128:18);
     var found=new Trail{X1=sectionX+dirX*minStep,Y1=sectionY+dirY*minStep,
      X2=sectionX+dirX*maxStep,Y2=sectionY+dirY*maxStep,Support=n};
     if(!ValidateProfile(image,w,h,found,noise,settings,stars))continue;
     // Fragments that overlap a known section or an earlier result are dropped, with a tighter
     // tolerance for trajectory windows.
     if(flashes.Concat(result).Any(old=>SectionOverlap(old,found,
      search.AlongTrajectory?2:4)))continue;
     if(search.AlongTrajectory && IsStellarSpike(found,sources,image,w,h,1,noise))continue;
     result.Add(found);
    }
   }
   return result;
  }
  // Overlap between co-axial pixel parts after mapping one part into the other's
  // orthogonal coordinates.  Orientation is intentionally irrelevant.
  private static bool SectionOverlap(Trail a,Trail b,double tolerance=4){
   // True when both ends of b lie within tolerance of a's line and b's projected span overlaps a's
   // span with 3 pixels of slack.
   double adx=a.X2-a.X1,ady=a.Y2-a.Y1,alen=Math.Sqrt(adx*adx+ady*ady);
   double ux=adx/alen,uy=ady/alen;
   double n1=(b.X1-a.X1)*-uy+(b.Y1-a.Y1)*ux;
   double n2=(b.X2-a.X1)*-uy+(b.Y2-a.Y1)*ux;
   double s1=(b.X1-a.X1)*ux+(b.Y1-a.Y1)*uy;
   double s2=(b.X2-a.X1)*ux+(b.Y2-a.Y1)*uy;
   return Math.Max(Math.Abs(n1),Math.Abs(n2))<tolerance
    && Math.Min(s1,s2)<=alen+3 && Math.Max(s1,s2)>=-3;
  }
  private static List<Trail> AdaptiveMasks(FitsImage fits,Trail section,double noise,int bin,Settings settings,bool[] stars,int w,int h,CancellationToken token,bool stableRidge=false,int maxCenterShift=12){
   double dx=section.X2-section.X1,dy=section.Y2-section.Y1,len=Math.Sqrt(dx*dx+dy*dy);
   var parts=new List<Trail>();
   // Cuts the section into ceil(len/384) pieces and widens each by one pixel at both ends. A
   // 1000-pixel section gives the spans 0–334.3, 332.3–667.7 and 665.7–1000.
   int partCount=Math.Max(1,(int)Math.Ceiling(len/384));
   for(int part=0;part<partCount;part++){
    token.ThrowIfCancellationRequested();
    double t0=Math.Max(0,part/(double)partCount-1/len);
    double t1=Math.Min(1,(part+1)/(double)partCount+1/len);
    var candidate=new Trail{X1=section.X1+t0*dx,Y1=section.Y1+t0*dy,
     X2=section.X1+t1*dx,Y2=section.Y1+t1*dy,StableRidge=stableRidge};
    MeasureOriginalProfile(fits,candidate,noise,bin,settings,stars,w,h,maxCenterShift);
    parts.Add(candidate);
   }
   return parts;
  }
  // Re-sample the unbinned axis and measure the continuous core profile.
  private static void MeasureOriginalProfile(FitsImage fits,Trail part,double noise,int bin,
   Settings settings,bool[] stars,int w,int h,int maxCenterShift){
   // Builds a perpendicular profile from -80 to +80 original pixels, using medians along the part.
   // It measures core contrast and saturation, removes a floor or pedestal, and finds the peak
   // within the allowed shift. It then walks out while values exceed a noise threshold, recentres
   // the part and sets its Radius.
   double dx=part.X2-part.X1,dy=part.Y2-part.Y1,len=Math.Sqrt(dx*dx+dy*dy);
   double nx=-dy/len,ny=dx/len;
   int sampleCount=Math.Max(24,Math.Min(128,(int)(len/2)));
   var profile=new double[161];
   var samples=new List<float>();
   for(int n=-80;n<=80;n++){
    samples.Clear();
    for(int i=0;i<sampleCount;i++){
     double t=(i+.5)/sampleCount;
     double x=part.X1+t*dx+nx*n,y=part.Y1+t*dy+ny*n;
     if(x<0 || y<0 || x>=fits.Width-1 || y>=fits.Height-1 ||
      IsStar(stars,w,h,(x+.5)/bin-.5,(y+.5)/bin-.5))continue;
     double value=OriginalSample(fits,x,y);
     if(FitsImage.Finite(value))samples.Add((float)value);
    }
    // Offsets with fewer than max(8, sampleCount/4) valid samples become NaN and later stop the
    // width walk.
    profile[n+80]=samples.Count>=Math.Max(8,sampleCount/4)?Median(samples.ToArray()):double.NaN;
   }
   // Keep the raw peak for saturation, but measure the smoothed local core contrast.
   double rawPeak=double.NegativeInfinity;
   // Only offsets within ±8 pixels of the axis are searched, so peaks from neighbouring stars do
   // not count.
   for(int n=72;n<=88;n++){
    if(FitsImage.Finite(profile[n]))rawPeak=Math.Max(rawPeak,profile[n]);
    double axial=.25*profile[n-1]+.5*profile[n]+.25*profile[n+1];
    double side1=.25*profile[n-3]+.5*profile[n-2]+.25*profile[n-1];
    double side2=.25*profile[n+1]+.5*profile[n+2]+.25*profile[n+3];
    double contrast=axial-.5*(side1+side2);
    if(FitsImage.Finite(contrast))
     part.CoreSignal=Math.Max(part.CoreSignal,contrast);
   }
   // For integer data, the top integer value (255 for 8-bit, otherwise 2^(Bitpix-1)-1) is scaled
   // by BScale and BZero. With Bitpix 16, BScale 1 and BZero 32768 the limit is 65535, and peaks
   // of 65533 or more count as saturated.
   if(fits.Bitpix>0){
    double maximumIntegerValue=fits.Bitpix==8?255:Math.Pow(2,fits.Bitpix-1)-1;
    double minimumIntegerValue=fits.Bitpix==8?0:-Math.Pow(2,fits.Bitpix-1);
    // Use the format limits, not this run's scaled maximum.
    double limit=(fits.BScale>0?maximumIntegerValue:minimumIntegerValue)*fits.BScale+fits.BZero;
    part.Saturated=rawPeak>=limit-2*Math.Abs(fits.BScale);
   }
   bool subtractedPedestal=part.StableRidge && SubtractSmoothPedestal(fits,part,profile,
    noise,sampleCount,stars,w,h,bin);
   var finite=profile.Where((v,i)=>Math.Abs(i-80)>=60 && FitsImage.Finite(v)).Select(v=>(float)v).ToArray();
   // When no pedestal was subtracted, the floor is the median of the profile at least 60 pixels
   // from the axis.
   double floor=subtractedPedestal?0:finite.Length>0?Median(finite):0;
   // The peak may move at most min(maxCenterShift, 2×bin+2) pixels from the nominal axis.
   int maximumShift=Math.Min(maxCenterShift,2*bin+2),peak=80;double peakValue=double.NegativeInfinity;
   for(int n=80-maximumShift;n<=80+maximumShift;n++){
    double value=.25*profile[n-1]+.5*profile[n]+.25*profile[n+1];
    if(FitsImage.Finite(value)&&value>peakValue){peakValue=value;peak=n;}
   }
   // The width threshold lies WidthSigma noise units above the floor, scaled down by √sampleCount,
   // because each profile value is a median over that many samples.
   double required=floor+Math.Max(1e-12,settings.WidthSigma*noise/Math.Sqrt(sampleCount));
   int below=peak,above=peak;
   if(peakValue>required){
    for(int direction=-1;direction<=1;direction+=2){
     int failures=0;
     // Two values below the threshold are tolerated. The third in a row, a NaN or the array end
     // stops that side.
     for(int step=1;step<=80-maximumShift;step++){
      int n=peak+direction*step;if(n<=0||n>=profile.Length-1||!FitsImage.Finite(profile[n]))break;
      double value=.25*profile[n-1]+.5*profile[n]+.25*profile[n+1];
      if(value>required){if(direction<0)below=n;else above=n;failures=0;}
      else if(++failures>=3)break;
     }
    }
   }
   double belowSide=peak-below,aboveSide=above-peak;
   double shortSide=Math.Min(belowSide,aboveSide);
   double profileDistance=Math.Max(belowSide,aboveSide);
   // The longer side is capped at 1.4×the shorter side+1.5. Sides of 3 and 4 give min(4, 5.7)=4
   // and a radius of 4.75+Margin. A peak below the threshold gives radius 1.2+Margin.
   profileDistance=Math.Min(profileDistance,shortSide*1.4+1.5);
   double centerDistance=peak-80;
   part.X1+=nx*centerDistance;part.X2+=nx*centerDistance;
   part.Y1+=ny*centerDistance;part.Y2+=ny*centerDistance;
   // The part itself is moved sideways onto the measured peak, so callers get a recentred Trail.
   part.Radius=Math.Max(1.2,profileDistance+.75)+settings.Margin;
  }
  private static double OriginalSample(FitsImage fits,double x,double y){
   // Bilinear interpolation averaged over all channels. Callers keep x and y non-negative and
   // below Width-1 and Height-1, because the next pixel is always read.
   int x0=(int)x,y0=(int)y;double fx=x-x0,fy=y-y0,sum=0;
   for(int channel=0;channel<fits.Channels;channel++){
    int plane=channel*fits.Width*fits.Height+y0*fits.Width;
    sum+=(1-fy)*((1-fx)*fits.AnalysisValue(plane+x0,x0,y0)+fx*fits.AnalysisValue(plane+x0+1,x0+1,y0))
      +fy*((1-fx)*fits.AnalysisValue(plane+fits.Width+x0,x0,y0+1)+fx*fits.AnalysisValue(plane+fits.Width+x0+1,x0+1,y0+1));
   }
   return sum/fits.Channels;
  }
  // Remove the local pedestal, not a fixed raw median: two side lines at
  // +/-12 px must show a smoothly varying pedestal before a quadratic fit of
  // the profile flanks is subtracted.
  private static bool SubtractSmoothPedestal(FitsImage fits,Trail part,double[] profile,
   double noise,int samples,bool[] stars,int w,int h,int bin){
   // Subtracts a fitted pedestal from the profile, but only when the background is smooth on both
   // sides at 12 pixels and a ridge stands out near the centre. It returns false and leaves the
   // profile untouched otherwise.
   double dx=part.X2-part.X1,dy=part.Y2-part.Y1,len=Math.Sqrt(dx*dx+dy*dy);
   double nx=-dy/len,ny=dx/len;
   var sides=new List<float>();
   for(int side=-1;side<=1;side+=2)for(int i=0;i<samples;i++){
    double t=(i+.5)/samples;
    double x=part.X1+t*dx+nx*side*12,y=part.Y1+t*dy+ny*side*12;
    if(x<22||y<22||x>=fits.Width-23||y>=fits.Height-23||
     IsStar(stars,w,h,(x+.5)/bin-.5,(y+.5)/bin-.5))continue;
    double center=OriginalSample(fits,x,y);
    double far=OriginalSample(fits,x+nx*20,y+ny*20)+OriginalSample(fits,x-nx*20,y-ny*20);
    // The second difference at ±12 uses points 20 pixels further out and 8 pixels toward the axis.
    // It stays near zero when the background is linear.
    double second=2*center-far;
    if(FitsImage.Finite(second))sides.Add((float)second);
   }
   // At least 24 side samples are needed, and their median curvature must stay within 6
   // noise/√samples.
   if(sides.Count<24 || Math.Abs(Median(sides.ToArray()))>6*noise/Math.Sqrt(samples))
    return false;
   double ridge=0;
   for(int n=72;n<=88;n++)
    if(FitsImage.Finite(profile[n-2])&&FitsImage.Finite(profile[n])&&FitsImage.Finite(profile[n+2]))
     ridge=Math.Max(ridge,profile[n]-.5*(profile[n-2]+profile[n+2]));
   // Without a ridge of at least 3 noise/√samples within ±8 pixels, there is nothing to protect,
   // so no pedestal is subtracted.
   if(ridge<3*noise/Math.Sqrt(samples))return false;
   double n0=0,s0=0,s2=0,t0=0,t1=0,slopeSum=0;
   // Fits intercept+curvature×n² to the mean of the two flanks and slope×n to their half
   // difference, both by least squares over 12 to 40 pixels from the axis.
   for(int n=12;n<=40;n++){
    double left=profile[80-n],right=profile[80+n];
    if(!FitsImage.Finite(left)||!FitsImage.Finite(right))continue;
    double q=n*n,pedestal=(left+right)/2;
    n0++;s0+=q;s2+=q*q;t0+=pedestal;t1+=q*pedestal;slopeSum+=n*(right-left)/2;
   }
   double denominator=n0*s2-s0*s0;
   if(n0<10 || denominator<1e-12)return false;
   // Fewer than 10 finite pairs, or a degenerate denominator, leave the profile untouched.
   double curvature=(n0*t1-s0*t0)/denominator;
   double intercept=(t0-curvature*s0)/n0;
   double slope=slopeSum/s0;
   for(int i=0;i<profile.Length;i++){
    double n=i-80;profile[i]-=intercept+slope*n+curvature*n*n;
   }
   return true;
  }
  /// <summary>
  /// A separable box blur with edge clamping and a window of 2r+1 (15 for r=7), using running sums.
  /// input and result may be the same array, because every row goes into tmp before any column is
  /// written.
  /// </summary>
  private static void BoxBlur(float[] input,float[] tmp,float[] result,int w,int h,int r,ParallelOptions options){
   Parallel.For(0,h,options,y=>{
    double sum=0;int row=y*w;
    for(int x=-r;x<=r;x++)sum+=input[row+Math.Max(0,Math.Min(w-1,x))];
    // The sum slides by adding the pixel entering the window and removing the pixel leaving it,
    // clamped at the row ends.
    for(int x=0;x<w;x++){tmp[row+x]=(float)(sum/(2*r+1));sum+=input[row+Math.Min(w-1,x+r+1)]-input[row+Math.Max(0,x-r)];}
   });
   // Tile columns: each worker streams contiguous vertical blocks.
   const int stripe=32;
   // Each worker handles a tile of 32 columns and keeps one running sum per column.
   Parallel.For(0,(w+stripe-1)/stripe,options,tile=>{
    int x0=tile*stripe,width=Math.Min(stripe,w-x0);
    var sums=new double[width];
    for(int i=-r;i<=r;i++){
     int row=Math.Max(0,Math.Min(h-1,i))*w+x0;
     for(int j=0;j<width;j++)sums[j]+=tmp[row+j];
    }
    for(int y=0;y<h;y++){
     int row=y*w+x0,add=Math.Min(h-1,y+r+1)*w+x0,remove=Math.Max(0,y-r)*w+x0;
     for(int j=0;j<width;j++){
      result[row+j]=(float)(sums[j]/(2*r+1));
      sums[j]+=tmp[add+j]-tmp[remove+j];
     }
    }
   });
  }
  /// <summary>
  /// Flood-fills the 8-connected components of the mask, which it clears in the process. Each
  /// elongated component contributes its pixels, tagged with the component's normal and an angle
  /// tolerance, for the Hough voting.
  /// </summary>
  private static List<Point> LinearComponents(bool[] pixels,int w,int h,Settings settings,CancellationToken token){
   var result=new List<Point>();var component=new List<int>();var queue=new int[pixels.Length];
   for(int start=0;start<pixels.Length;start++){
    if(start%(w*32)==0)token.ThrowIfCancellationRequested();
    if(!pixels[start])continue;
    // Visited pixels are cleared in the input itself, so the caller's mask is consumed.
    int read=0,write=1;queue[0]=start;pixels[start]=false;component.Clear();
    double sx=0,sy=0,sxx=0,syy=0,sxy=0;int minimumX=w,maximumX=0,minimumY=h,maximumY=0;
    while(read<write){
     int cell=queue[read++],px=cell%w,py=cell/w;component.Add(cell);
     sx+=px;sy+=py;sxx+=(double)px*px;syy+=(double)py*py;sxy+=(double)px*py;
     minimumX=Math.Min(minimumX,px);maximumX=Math.Max(maximumX,px);
     minimumY=Math.Min(minimumY,py);maximumY=Math.Max(maximumY,py);
     for(int y=Math.Max(0,py-1);y<=Math.Min(h-1,py+1);y++)
      for(int x=Math.Max(0,px-1);x<=Math.Min(w-1,px+1);x++){
       int candidate=y*w+x;
       if(pixels[candidate]){pixels[candidate]=false;queue[write++]=candidate;}
      }
    }
    int n=component.Count,extent=Math.Max(maximumX-minimumX+1,maximumY-minimumY+1);
    // Components with fewer than 5 pixels, or spanning less than 7 pixels in both directions, are
    // dropped.
    if(n<5||extent<7)continue;
    double vxx=(sxx-sx*sx/n)/Math.Max(1,n-1),vyy=(syy-sy*sy/n)/Math.Max(1,n-1),vxy=(sxy-sx*sy/n)/Math.Max(1,n-1);
    double trace=Math.Sqrt((vxx-vyy)*(vxx-vyy)+4*vxy*vxy);
    // The ratio of the principal variances, each regularised by .15, measures elongation.
    double elongation=(.5*(vxx+vyy+trace)+.15)/(.5*(vxx+vyy-trace)+.15);
    double minimumElongation=4+4*settings.Conservatism;
    if(elongation<minimumElongation && extent<100)continue;
    double angle=.5*Math.Atan2(2*vxy,vxx-vyy);
    // Components of 100 pixels or more that are not elongated get tolerance -1 and vote at every
    // angle. Elongated ones are limited to ±12°, ±3° or ±0.25° by their extent.
    double tolerance=elongation<minimumElongation?-1:Math.Cos((extent>100?.25:extent>30?3:12)*Math.PI/180);
    double nx=-Math.Sin(angle),ny=Math.Cos(angle);
    foreach(int cell in component)result.Add(new Point(cell%w,cell/w,nx,ny,tolerance));
   }
   return result;
  }
  private static List<Peak> Hough(List<Point> points,int w,int h,ParallelOptions options){
   // rho is measured from the image centre in one-pixel bins over ±(half the diagonal+5). There
   // are 1800 angles at 0.1° steps over 0 to 180°.
   int half=(int)Math.Ceiling(Math.Sqrt((double)(w*w+h*h))/2)+5,bins=2*half+1;
   double cx=(w-1)/2.0,cy=(h-1)/2.0;
   // At most about 60000 points vote. With 150000 points the stride is 3, and the vote threshold
   // becomes max(24, 10)=24.
   int stride=Math.Max(1,(points.Count+59999)/60000);
   var byAngle=new List<Peak>[1800];
   // Each worker reuses its own vote array, and each angle writes only its own byAngle slot.
   Parallel.For(0,byAngle.Length,options,()=>new int[bins],(index,state,votes)=>{
    double angle=index*Math.PI/1800,c=Math.Cos(angle),s=Math.Sin(angle);
    Array.Clear(votes,0,bins);
    for(int i=0;i<points.Count;i+=stride){
     var point=points[i];
     if(Math.Abs(point.NX*c+point.NY*s)<point.CosTolerance)continue;
     int rho=(int)Math.Round((point.X-cx)*c+(point.Y-cy)*s)+half;
     if(rho>0&&rho<bins-1)votes[rho]++;
    }
    for(int t=2;t<bins-2;t++){
     int v=votes[t-1]+votes[t]+votes[t+1];
     // A peak is a three-bin vote sum that reaches the threshold, is at least the sum one bin
     // below and exceeds the sum one bin above.
     if(v>=Math.Max(24,30/stride)&&v>=votes[t-2]+votes[t-1]+votes[t]&&v>votes[t]+votes[t+1]+votes[t+2]){
      if(byAngle[index]==null)byAngle[index]=new List<Peak>();
      byAngle[index].Add(new Peak{Angle=angle,Rho=t-half,Votes=v});
     }
    }
    return votes;
   },votes=>{});
   var all=new List<Peak>();
   foreach(var list in byAngle)if(list!=null)all.AddRange(list);
   all.Sort((a,b)=>b.Votes.CompareTo(a.Votes));
   var result=new List<Peak>();
   foreach(var peak in all){
    if(!result.Any(q=>{
     double d=Math.Abs(q.Angle-peak.Angle);
     // π/120 rad is 1.5°. A peak is suppressed near a kept one within 1.5° and 4 rho
     // bins. Near the 0/180° wrap, the same line appears with rho negated, so that case compares
     // rho against -rho.
     return d<Math.PI/120&&Math.Abs(q.Rho-peak.Rho)<4||d>Math.PI-Math.PI/120&&Math.Abs(q.Rho+peak.Rho)<4;
    }))
     result.Add(peak);
    if(result.Count>=200)break;
   }
   return result;
  }
  /// <summary>
  /// Turns a Hough peak into a segment. It selects points near the line whose orientation agrees,
  /// refits by principal axis three times with a tighter band, and checks span, point density and
  /// how the points fill the line.
  /// </summary>
  private static Trail Refine(List<Point> points,Peak peak,int w,int h,double minLength){
   double nx=Math.Cos(peak.Angle),ny=Math.Sin(peak.Angle);
   // Converts the centre-based rho back into the absolute form nx×x+ny×y.
   double rho=peak.Rho+nx*(w-1)/2+ny*(h-1)/2;
   List<Point> line=null;double mx=0,my=0,ux=-ny,uy=nx;
   for(int iteration=0;iteration<3;iteration++){
    // The first pass uses a 2.4-pixel band and the later refits 1.7. Each pass needs at least 28
    // points.
    double tolerance=iteration==0?2.4:1.7;
    line=points.Where(p=>Math.Abs(p.X*nx+p.Y*ny-rho)<tolerance&&Math.Abs(p.NX*nx+p.NY*ny)>=p.CosTolerance).ToList();
    if(line.Count<28)return null;
    mx=line.Average(p=>(double)p.X);my=line.Average(p=>(double)p.Y);
    double sxx=0,syy=0,sxy=0;
    foreach(var point in line){double dx=point.X-mx,dy=point.Y-my;sxx+=dx*dx;syy+=dy*dy;sxy+=dx*dy;}
    double angle=.5*Math.Atan2(2*sxy,sxx-syy);
    ux=Math.Cos(angle);uy=Math.Sin(angle);nx=-uy;ny=ux;rho=nx*mx+ny*my;
   }
   var positions=line.Select(p=>(p.X-mx)*ux+(p.Y-my)*uy).OrderBy(v=>v).ToArray();
   double first=positions[0],last=positions[positions.Length-1],span=last-first;
   if(span<minLength)return null;
   int buckets=Math.Max(1,(int)Math.Ceiling(span/15)),occupied=0;var filled=new bool[buckets];
   foreach(double s in positions)filled[Math.Min(buckets-1,(int)((s-first)/15))]=true;
   for(int i=0;i<buckets;i++)if(filled[i])occupied++;
   // Points are counted in 15-pixel buckets. A 300-pixel span has 20 buckets and needs at least 4
   // occupied, with at least .1 points per pixel.
   if(line.Count/Math.Max(span,1)<.1||occupied<Math.Min(4,buckets)||(double)occupied/buckets<.13)return null;
   return new Trail{X1=mx+ux*first,Y1=my+uy*first,X2=mx+ux*last,Y2=my+uy*last,Support=line.Count};
  }
  /// <summary>
  /// Same track when parallel within |cos|≥.9998 (about 1.1°), with one end of b within 2 pixels
  /// and both within 4 pixels of a's line.
  /// </summary>
  private static bool SameTrack(Trail a,Trail b){
   double adx=a.X2-a.X1,ady=a.Y2-a.Y1,alen=Math.Sqrt(adx*adx+ady*ady);
   double bdx=b.X2-b.X1,bdy=b.Y2-b.Y1,blen=Math.Sqrt(bdx*bdx+bdy*bdy);
   if(alen<1||blen<1||Math.Abs((adx*bdx+ady*bdy)/(alen*blen))<.9998)return false;
   double d1=Math.Abs((b.X1-a.X1)*ady-(b.Y1-a.Y1)*adx)/alen;
   double d2=Math.Abs((b.X2-a.X1)*ady-(b.Y2-a.Y1)*adx)/alen;
   return Math.Min(d1,d2)<2&&Math.Max(d1,d2)<4;
  }
  /// <summary>
  /// Accepts a line when its 600 samples along the length show enough mean contrast and enough
  /// strong samples, compared with the samples 4.5 pixels to each side. Each score is clipped to
  /// -3..10 noise.
  /// </summary>
  private static bool ValidateProfile(float[] image,int w,int h,Trail t,double noise,Settings settings,bool[] stars){
   double dx=t.X2-t.X1,dy=t.Y2-t.Y1,len=Math.Sqrt(dx*dx+dy*dy),nx=-dy/len,ny=dx/len;
   double sum=0;int valid=0,strong=0;
   for(int i=0;i<600;i++){
    double u=(i+.5)/600,x=t.X1+u*dx,y=t.Y1+u*dy;
    if(x<6||y<6||x>=w-7||y>=h-7||IsStar(stars,w,h,x,y))continue;
    double center=Sample(image,w,h,x,y);
    double side=.5*(Sample(image,w,h,x+4.5*nx,y+4.5*ny)+Sample(image,w,h,x-4.5*nx,y-4.5*ny));
    double score=(center-side)/noise;
    sum+=Math.Max(-3,Math.Min(10,score));valid++;
    if(score>settings.EvidenceLevel)strong++;
   }
   return valid>=12&&sum/valid>settings.EvidenceMean&&strong>=Math.Max(6,valid*settings.EvidenceFraction);
  }
  /// <summary>
  /// Rounds to the nearest pixel. Positions outside the image count as not a star.
  /// </summary>
  private static bool IsStar(bool[] stars,int w,int h,double x,double y){
   int ix=(int)Math.Round(x),iy=(int)Math.Round(y);
   return ix>=0&&iy>=0&&ix<w&&iy<h&&stars[iy*w+ix];
  }
  /// <summary>
  /// A candidate pixel with its component's normal. CosTolerance is the minimum |cos| for voting,
  /// and -1 means any angle.
  /// </summary>
  private struct Point { public int X,Y; public double NX,NY,CosTolerance;
   public Point(int x,int y,double nx,double ny,double tolerance){X=x;Y=y;NX=nx;NY=ny;CosTolerance=tolerance;} }
  /// <summary>
  /// Star position, radius and peak in preview pixels. Spiky caches the HasStellarRays result.
  /// </summary>
  private sealed class StarSource { public double X,Y,Radius,Peak; public bool? Spiky; }
  /// <summary>
  /// A collinear group of mask parts. Owner receives the masks added for the group. Runs holds
  /// {start, end, width} along Axis, and the flags are filled in by the geometry passes.
  /// </summary>
  private sealed class MaskGroup {
   public Trail Owner,Axis;public List<Trail> Parts=new List<Trail>();public double Radius;
   public bool Strong,EdgeLike,StellarRay;public double Contrast;public List<double[]> Runs;
  }
  private sealed class SearchWindow {
   public double First,Last;public bool AlongTrajectory;
  }
  private struct GuidingShape { public double Angle,Elongation; }
  /// <summary>
  /// Angle is the Hough normal angle. Rho is measured from the image centre.
  /// </summary>
  private struct Peak { public double Angle,Rho;public int Votes; }
  /// <summary>
  /// A start point and the extent vector of a seed in preview pixels, with its projection score.
  /// </summary>
  private struct RidgeSeed { public double X,Y,Dx,Dy;public float Score; }
  private sealed class RidgeStrip { public bool Transpose,Reverse;public int Start; }
  /// <summary>
  /// Finds compact bright components at five thresholds and masks a disc around each round one. It
  /// records bright sources and central cores, then adds a stacked-PSF footprint to the mask and
  /// returns the PSF's elongation.
  /// </summary>
  private static bool[] StarRegions(float[] image,int w,int h,double noise,ParallelOptions options,out List<StarSource> sources,out GuidingShape guiding){
   var token=options.CancellationToken;
   sources=new List<StarSource>();var strongStars=new List<StarSource>();var central=new Dictionary<int,StarSource>();
   var result=new bool[image.Length];var visited=new bool[image.Length];var stack=new int[image.Length];
   // Flood fills at rising thresholds separate blended stars, because bright cores become their
   // own components at higher levels.
   foreach(double high in new[]{5.0,20,80,320,1280}){
    token.ThrowIfCancellationRequested();
    for(int i=0;i<image.Length;i++)visited[i]=image[i]>noise*high;
    for(int start=0;start<visited.Length;start++){
     if(!visited[start])continue;
     int stackCount=0,pixelCount=1;stack[0]=start;visited[start]=false;
     double sx=0,sy=0,sxx=0,syy=0,sxy=0,maximum=0;
     int peakIndex=start,minimumX=w,maximumX=0,minimumY=h,maximumY=0;
     while(stackCount<pixelCount){
      int cell=stack[stackCount++],px=cell%w,py=cell/w;
      if(image[cell]>maximum){maximum=image[cell];peakIndex=cell;}
      sx+=px;sy+=py;sxx+=(double)px*px;syy+=(double)py*py;sxy+=(double)px*py;
      minimumX=Math.Min(minimumX,px);maximumX=Math.Max(maximumX,px);
      minimumY=Math.Min(minimumY,py);maximumY=Math.Max(maximumY,py);
      for(int y=Math.Max(0,py-1);y<=Math.Min(h-1,py+1);y++)
       for(int x=Math.Max(0,px-1);x<=Math.Min(w-1,px+1);x++){
        int candidate=y*w+x;
        if(visited[candidate]){visited[candidate]=false;stack[pixelCount++]=candidate;}
       }
     }
     // Components wider than 60 pixels or with more than 2500 pixels are not treated as stars.
     if(Math.Max(maximumX-minimumX,maximumY-minimumY)>60 || pixelCount>2500)continue;
     double mx=sx/pixelCount,my=sy/pixelCount,vxx=sxx/pixelCount-mx*mx;
     double vyy=syy/pixelCount-my*my,vxy=sxy/pixelCount-mx*my;
     double trace=Math.Sqrt((vxx-vyy)*(vxx-vyy)+4*vxy*vxy);
     double aspect=(vxx+vyy+trace+.3)/Math.Max(.3,vxx+vyy-trace+.3);
     // At the two lowest levels, compact components peaking at 10 noise or more become central
     // cores keyed by peak pixel, so repeats overwrite one entry. At level 20, those reaching 80
     // noise also feed the PSF stack.
     if(high<=20 && pixelCount>=5 && Math.Max(maximumX-minimumX,maximumY-minimumY)<=18 && aspect<=30 &&
      maximum>=noise*10)
     {
      var found=new StarSource{X=peakIndex%w,Y=peakIndex/w,Peak=maximum};
      central[peakIndex]=found;
      if(high==20 && maximum>=noise*80)strongStars.Add(found);
     }
     // Components with an aspect ratio above 2.6 are not masked, so elongated streak pieces stay
     // visible.
     if(aspect>2.6)continue;
     // Summed variances of 2 give an rms of 1 and a radius of 3.5+1=4.5. The minimum is 2.2.
     double radius=Math.Max(2.2,3.5*Math.Sqrt(Math.Max(0,(vxx+vyy)/2))+1);
     // Bright sources close to an existing one update it: the latest centroid, the smaller radius,
     // the larger peak.
     if(maximum>=noise*80){
      StarSource existing=null;
      foreach(var source in sources){
       double dx=source.X-mx,dy=source.Y-my,r=Math.Max(3,source.Radius*.6);
       if(dx*dx+dy*dy<r*r){existing=source;break;}
      }
      if(existing==null)sources.Add(new StarSource{X=mx,Y=my,Radius=radius,Peak=maximum});
      else{existing.X=mx;existing.Y=my;existing.Radius=Math.Min(existing.Radius,radius);existing.Peak=Math.Max(existing.Peak,maximum);}
     }
     for(int y=Math.Max(0,(int)Math.Floor(my-radius));y<=Math.Min(h-1,(int)Math.Ceiling(my+radius));y++)
      for(int x=Math.Max(0,(int)Math.Floor(mx-radius));x<=Math.Min(w-1,(int)Math.Ceiling(mx+radius));x++)
       if((x-mx)*(x-mx)+(y-my)*(y-my)<=radius*radius)result[y*w+x]=true;
    }
   }
   // The PSF mask is added on top of the disc mask already in result.
   guiding=EmpiricalStarRegions(image,w,h,noise,strongStars,central.Values,result,options);
   return result;
  }
  // Stack the brightest central stars into an empirical PSF footprint and mask
  // each detected core with it, scaled by the core's own peak.
  private static GuidingShape EmpiricalStarRegions(float[] image,int w,int h,
   double noise,List<StarSource> cores,IEnumerable<StarSource> targets,bool[] mask,ParallelOptions options){
   // Stacks up to 96 bright cores, chosen away from the borders and from each other, into an 81×81
   // median profile normalised by peak. It then masks every target core with that footprint,
   // dilated and scaled to the core's own peak.
   var token=options.CancellationToken;
   var selected=new List<StarSource>();
   foreach(var core in cores.OrderByDescending(s=>s.Peak)){
    if(core.X<40+2 || core.Y<40+2 || core.X>=w-40-2 || core.Y>=h-40-2 ||
     selected.Any(s=>Math.Abs(s.X-core.X)<9 && Math.Abs(s.Y-core.Y)<9))continue;
    selected.Add(core);if(selected.Count>=96)break;
   }
   // With fewer than 32 usable cores, no footprint is added, and the guiding shape is the default
   // with zero elongation.
   if(selected.Count<32)return default(GuidingShape);
   var normalized=selected.Select(s=>(float)(noise/s.Peak)).ToArray();
   // PSF pixels below max(.0003, 6 times the median noise-to-peak ratio/√N) are zeroed, so noise
   // does not enter the footprint.
   double limit=Math.Max(.0003,6*Median(normalized)/Math.Sqrt(selected.Count));
   const int side=81; var psf=new double[side*side];
   // Each row y writes only its own row of psf, so the parallel loop needs no locking.
   Parallel.For(-40,41,options,y=>{var values=new float[selected.Count];
    for(int x=-40;x<=40;x++){
     for(int j=0;j<selected.Count;j++)
     {
      var s=selected[j];
      values[j]=(float)(image[((int)s.Y+y)*w+(int)s.X+x]/s.Peak);
     }
     double value=Median(values);
     if(value>limit)psf[(y+40)*side+x+40]=value;
    }
   });
   var offsets=new List<PsfOffset>();
   // A 5×5 maximum dilates the footprint by two pixels, so offsets reach from -42 to 42.
   for(int y=-2;y<side+2;y++)for(int x=-2;x<side+2;x++){
    double value=0;
    for(int yy=Math.Max(0,y-2);yy<=Math.Min(side-1,y+2);yy++)
     for(int xx=Math.Max(0,x-2);xx<=Math.Min(side-1,x+2);xx++)
      value=Math.Max(value,psf[yy*side+xx]);
    if(value>0)offsets.Add(new PsfOffset{X=x-40,Y=y-40,Value=value});
   }
   offsets.Sort((a,b)=>b.Value.CompareTo(a.Value));
   foreach(var target in targets){
    token.ThrowIfCancellationRequested();
    for(int i=0;i<offsets.Count;i++){
     var offset=offsets[i];
     // Offsets are sorted by value, so once value×peak drops below .75 noise, all remaining
     // offsets are fainter too.
     if(offset.Value*target.Peak<noise*.75)break;
     int x=(int)target.X+offset.X,y=(int)target.Y+offset.Y;
     if(x<0||y<0||x>=w||y>=h)continue;
     mask[y*w+x]=true;
    }
   }
   return MeasureGuidingShape(psf,40);
  }
  // Central principal-axis geometry of the stacked PSF core.
  // The radial floor suppresses residual pedestal/noise before second moments.
  private static GuidingShape MeasureGuidingShape(double[] psf,int center){
   // Computes the weighted second moments of the PSF within a radius of 12, after subtracting a
   // .025 floor. It returns the major-axis angle and an elongation from 0 (round) to 1.
   double sw=0,sx=0,sy=0,sxx=0,syy=0,sxy=0;int side=2*center+1;
   for(int y=-12;y<=12;y++)for(int x=-12;x<=12;x++)if(x*x+y*y<=144){
    double p=Math.Max(0,psf[(y+center)*side+x+center]-.025);
    sw+=p;sx+=p*x;sy+=p*y;sxx+=p*x*x;syy+=p*y*y;sxy+=p*x*y;
   }
   if(sw==0)return default(GuidingShape);
   sxx-=sx*sx/sw;syy-=sy*sy/sw;sxy-=sx*sy/sw;
   // A PSF with no weight, or one too compact (trace below .7 of the weight), returns the default
   // shape.
   double trace=sxx+syy;if(trace<.7*sw)return default(GuidingShape);
   double diff=sxx-syy;
   // sxx=3, syy=1 and sxy=0 give elongation 2/4=.5 at angle 0.
   return new GuidingShape{Angle=.5*Math.Atan2(2*sxy,diff),Elongation=Math.Sqrt(diff*diff+4*sxy*sxy)/trace};
  }
  private struct PsfOffset { public int X,Y;public double Value; }
  /// <summary>
  /// Bilinear sample. Anything outside 0..w-1 by 0..h-1, including the last row and column, returns
  /// 0.
  /// </summary>
  public static double Sample(float[] data,int w,int h,double x,double y){
   if(x<0||y<0||x>=w-1||y>=h-1)return 0;
   int x0=(int)x,y0=(int)y;double dx=x-x0,dy=y-y0;
   return (1-dy)*((1-dx)*data[y0*w+x0]+dx*data[y0*w+x0+1])
     +dy*((1-dx)*data[(y0+1)*w+x0]+dx*data[(y0+1)*w+x0+1]);
  }
  // Intersection of the trail's line with the image rectangle.
  public static void Extend(Trail t,int w,int h){
   // Clips the trail's infinite line to the rectangle from -1 to w and -1 to h. A line from
   // (10,50) to (20,50) with w=100 becomes -1 to 100 in x. A zero-length trail is left unchanged.
   double dx=t.X2-t.X1,dy=t.Y2-t.Y1,lo=double.NegativeInfinity,hi=double.PositiveInfinity;
   if(Math.Abs(dx)>1e-10){double a=(-1-t.X1)/dx,b=(w-t.X1)/dx;lo=Math.Max(lo,Math.Min(a,b));hi=Math.Min(hi,Math.Max(a,b));}
   if(Math.Abs(dy)>1e-10){double a=(-1-t.Y1)/dy,b=(h-t.Y1)/dy;lo=Math.Max(lo,Math.Min(a,b));hi=Math.Min(hi,Math.Max(a,b));}
   if(!FitsImage.Finite(lo)||!FitsImage.Finite(hi)||hi<lo)return;
   double x1=t.X1,y1=t.Y1;t.X1=x1+lo*dx;t.Y1=y1+lo*dy;t.X2=x1+hi*dx;t.Y2=y1+hi*dy;
  }
  /// <summary>
  /// Sorts the given array in place, so callers lose its order. An empty array gives 0, and an even
  /// count averages the two middle values.
  /// </summary>
  public static double Median(float[] data){if(data.Length==0)return 0;Array.Sort(data);int n=data.Length;return n%2==1?data[n/2]:(data[n/2-1]+(double)data[n/2])/2;}
 }
}
