/*
 * Runs the instrument's two camera procedures: taring, which collects haze, transmission, waviness
 * and sharpness results over a run of frames and hands them to MetricCalculations to build
 * reference data for the device, and measuring, which computes the same metrics against that tare
 * data and averages them over groups of ImagesPerSample frames. Taring always exposes and aligns
 * first; a measurement does so only when its AppService flags ask. For each frame, a raw image
 * comes over Ethernet, is rotated by ImageProcessing.CorrectionAngle into the static
 * ImageProcessing.MeasurementImageBuffer, and is converted to 16-bit ROI data. Status and progress
 * go to the UiControls singleton. Errors are logged and shown through the message-box service, not
 * thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using BelviLin.Models;
using BelviLin.Business;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;
using BelviLin.Communications;

namespace BelviLin
{
    /// <summary>
    /// Holds only static members, and the two service fields are resolved from ServiceProvider
    /// once, when the class is first used; both procedures share them.
    /// </summary>
    public class MeasurementProcedures
    {
        private static readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();
        private static readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();

        #region Method to tare instrument

        /// <summary>
        /// Builds tare data for currentDevice from numberOfImages frames. Exposure, rotation
        /// detection and ROI alignment run first, and a failed step only changes the status text
        /// while the sequence goes on. Each frame adds one result of each of the four kinds, and
        /// the four tare calculations then run once on the complete lists. With numberOfImages of 0
        /// no frame is fetched and the tare calculations receive empty lists. Exceptions come back
        /// through the await and are handled below, so the caller's await itself completes
        /// normally.
        /// </summary>
        public static async Task Tare_Instrument_Async(int numberOfImages, PelsalorDevice currentDevice)
        {
            // The whole sequence runs on a pool thread; the awaited task finishes only when
            // taring is done.
            var tare = Task.Run(() =>
            {
                UiControls.Instance.Update_Status_Text("Exposing...");
                // For each of the three preparation steps, a non-zero return counts as failure.
                if (ImageProcessing.AutoExpose() != 0)
                {
                    UiControls.Instance.Update_Status_Text("Exposure Failed...");
                }
                else
                {
                    UiControls.Instance.Update_Status_Text("Exposure Complete");
                }
                UiControls.Instance.Update_Status_Text("Aligning...");

                if (ImageProcessing.DetectRotation(currentDevice) != 0)
                {
                    UiControls.Instance.Update_Status_Text("Alignment Failed");
                }
                else
                {
                    UiControls.Instance.Update_Status_Text("Alignment 1/2 Complete");
                }
                if (ImageProcessing.AlignRois(currentDevice) != 0)
                {
                    UiControls.Instance.Update_Status_Text("Alignment Failed");
                }
                else
                {
                    UiControls.Instance.Update_Status_Text("Alignment Complete");
                }
                // Called once, after both alignment steps and before any frame is taken.
                AppService.Instance.GetDeviceSettings();
                int imageCounter;
                var hazeList = new List<HazeResult>();
                var wavinessList = new List<WavinessResult>();
                var sharpnessList = new List<SharpnessResult>();
                var transList = new List<TransmissionResult>();
                // The three strings differ only in their dot count, and imageCounter % 3 cycles
                // through them: frames 0, 3 and 6 show one dot, and frame 2 shows three.
                string[] statusString = { "Taring in progress.", "Taring in progress..", "Taring in progress..." };

                for (imageCounter = 0; imageCounter < numberOfImages; imageCounter++)
                {
                    // get an image
                    UiControls.Instance.Update_Status_Text(statusString[imageCounter % 3]);
                    // Progress is the share of frames taken before this one. With 10 frames, the
                    // bar reads 0 for the first and 90 for the last, and it never reaches 100
                    // here.
                    UiControls.Instance.Update_Progress_Bar(100.0 * ((double)imageCounter / numberOfImages));
                    // A null buffer ends the whole tare through the throw below, and the exception
                    // leaves the Task.Run body to be caught around the await.
                    var imageBuffer = EthernetCommunications.GetRawImage();

                    if (imageBuffer == null)
                    {
                        throw new Exception("Failed to get image from device.");
                    }

                    // The rotated frame goes into the static buffer that the measurement also
                    // writes, so it holds the last tare frame until a measurement replaces it.
                    ImageProcessing.MeasurementImageBuffer =
                        ImageProcessing.RotateImageBilinear(imageBuffer, currentDevice.CameraWidth,
                            currentDevice.CameraHeight,
                            ImageProcessing.CorrectionAngle);
                    
                    // One 16-bit frame yields three lists: edge data used for both haze and
                    // waviness, intensity data for transmission, and MTF data for sharpness.
                    var tareData =
                        MetricCalculations.GatherBaseRoiData(
                            ImageProcessing.ConvertToUInt16(ImageProcessing.MeasurementImageBuffer), currentDevice);

                    hazeList.Add(MetricCalculations.CalculateHazeData(tareData.RoiEsfDataList, currentDevice));
                    transList.Add(MetricCalculations.CalculateTransmissionData(tareData.RoiIntensityDataList));
                    wavinessList.Add(MetricCalculations.CalculateWavinessData(tareData.RoiEsfDataList));
                    // Sharpness takes the device's PixelsPerMm as its scale, so it depends on the
                    // settings loaded above.
                    sharpnessList.Add(MetricCalculations.CalculateSharpnessData(tareData.RoiMtfDataList,
                        currentDevice.PixelsPerMm));
                }

                // The tare calculations run only after the loop has finished, each on the full
                // per-frame list for its metric together with the device.
                MetricCalculations.CalculateHazeTareData(currentDevice, hazeList);
                MetricCalculations.CalculateTransmissionTareData(currentDevice, transList);
                MetricCalculations.CalculateSharpnessTareData(currentDevice, sharpnessList);
                MetricCalculations.CalculateWavinessTareData(currentDevice, wavinessList);
            } );

            try
            {
                // Awaiting rethrows here any exception raised on the pool thread.
                await tare;
            }
            catch (Exception e)
            {
                // A missing frame aborts the tare before any tare data is written. The error is
                // shown here, so the callers reset the UI as after a finished tare.
                _loggingService.Log("Tare stopped - " + e.Message);
                _messageBoxService.ShowError(e.Message);
            }
        }

        #endregion

        #region Method to take a measurement

        /// <summary>
        /// Takes numOfImages frames in groups of ImagesPerSample, and each group forms one sample.
        /// After the last frame of a group, the group is averaged and displayed. Unless that was
        /// the final frame, a sound plays and a wait of about imageDelay milliseconds follows.
        /// Frames left over after the last full group are measured but never averaged or displayed.
        /// The loop ends early when MeasurementStatus stops being "Working" or on any exception.
        /// The returned object carries the per-ROI arrays of the last completed sample and is not
        /// filled here when no sample completes.
        /// </summary>
        public static async Task<PelsalorMeasurement> Take_A_Measurement_Async(int numOfImages,
            int imageDelay, PelsalorDevice currentDevice)
        {
            var uiMeasurement = new PelsalorMeasurement();
            // These are ROI counts per direction, used as divisors for each frame's direction
            // means and reset to 0 after every frame.
            var horizontalRoiCounter = 0;
            var verticalRoiCounter = 0;
            // Counts down the frames still needed to finish the current sample. Reaching 0
            // triggers the averaging, after which it is reset.
            var imagesLeftInSample = AppService.Instance.ImagesPerSample;
            // Sums over the frames of one sample, divided by ImagesPerSample once the sample is
            // complete and zeroed after display.
            double hAverage = 0, tAverage = 0, sAverage = 0, cAverage = 0, wAverage = 0;
            // Per-frame working values: the h and v suffixes collect horizontal and vertical ROI
            // values, and the plain ones hold their combination. All are zeroed after each frame.
            double tempHAverage = 0, tempHhAverage = 0, tempHvAverage = 0, tempSAverage = 0, tempShAverage = 0,
                tempSvAverage = 0, tempCAverage = 0, tempChAverage = 0, tempCvAverage = 0, tempWAverage = 0,
                tempWhAverage = 0, tempWvAverage = 0;

            // Unlike taring, these steps are not wrapped in Task.Run and happen only when the
            // AppService flags are set.
            if (AppService.Instance.AutoExposeOnMeasure)
            {
                UiControls.Instance.Update_Status_Text("Exposing...");
                UiControls.Instance.Update_Status_Text(ImageProcessing.AutoExpose() != 0
                    ? "Exposure Failed..."
                    : "Exposure Complete");
            }

            // Aligned as Tare_Instrument_Async does: rotation before the ROIs, then the device
            // settings reloaded so the ROI calculations see the new values.
            if (AppService.Instance.AutoAlignOnMeasure)
            {
                UiControls.Instance.Update_Status_Text("Aligning...");
                UiControls.Instance.Update_Status_Text(ImageProcessing.DetectRotation(currentDevice) != 0
                    ? "Alignment Failed"
                    : "Alignment 1/2 Complete");
                UiControls.Instance.Update_Status_Text(ImageProcessing.AlignRois(currentDevice) != 0
                    ? "Alignment Failed"
                    : "Alignment Complete");
                AppService.Instance.GetDeviceSettings();
            }

            var hazeResults = new List<HazeResult>();
            var wavinessResults = new List<WavinessResult>();
            var sharpnessResults = new List<SharpnessResult>();
            var transmissionResults = new List<TransmissionResult>();

            for (var imageCounter = 0; imageCounter < numOfImages; imageCounter++)
            {
                try
                {
                    // The status is read before each frame, so changing it from "Working" stops
                    // the loop at the next frame through the else branch.
                    if (UiControls.Instance.GeneralUiBindings.MeasurementStatus == "Working")
                    {
                        UiControls.Instance.Update_Status_Text("Measuring...");
                        // With several samples, the status names the sample instead. With
                        // ImagesPerSample 3, frame index 4 gives 4 / 3 + 1, that is sample 2.
                        if (numOfImages > AppService.Instance.ImagesPerSample)
                        {
                            UiControls.Instance.Update_Status_Text(
                                $"Measuring Sample {(imageCounter / AppService.Instance.ImagesPerSample) + 1}");
                        }

                        var imageBuffer = EthernetCommunications.GetRawImage();

                        if (imageBuffer == null)
                        {
                            throw new Exception("Failed to get image from device.");
                        }

                        ImageProcessing.MeasurementImageBuffer =
                            ImageProcessing.RotateImageBilinear(imageBuffer, currentDevice.CameraWidth,
                                currentDevice.CameraHeight,
                                ImageProcessing.CorrectionAngle);
                        
                        var measurementRoiData =
                            MetricCalculations.GatherBaseRoiData(
                                ImageProcessing.ConvertToUInt16(ImageProcessing.MeasurementImageBuffer),
                                currentDevice);
                        
                        // The tare check comes after the frame is fetched and processed, so
                        // missing tare data still costs one capture before the exception.
                        if (currentDevice.RoiHazeTareData == null || currentDevice.RoiSharpnessTareData == null || currentDevice.RoiWavinessTareData == null || currentDevice.RoiTransmissionTareData == null)
                        {
                            throw new Exception("Tare data is missing, cannot continue measurement.");
                        }
                        
                        // Each list gains one entry per frame, so index imageCounter means the
                        // same frame in all four lists, and the averaging below relies on that
                        // alignment.
                        hazeResults.Add(MetricCalculations.CalculateHazeMeasurement(measurementRoiData.RoiEsfDataList,
                            currentDevice.RoiHazeTareData, currentDevice));
                        sharpnessResults.Add(MetricCalculations.CalculateSharpnessMeasurement(measurementRoiData.RoiMtfDataList,
                            currentDevice.RoiSharpnessTareData, currentDevice.PixelsPerMm));
                        wavinessResults.Add(MetricCalculations.CalculateWavinessMeasurement(measurementRoiData.RoiEsfDataList,
                            currentDevice.RoiWavinessTareData, currentDevice.PixelsPerMm));
                        transmissionResults.Add(MetricCalculations.CalculateTransmissionMeasurement(
                            measurementRoiData.RoiIntensityDataList, currentDevice.RoiTransmissionTareData, currentDevice));
                    }
                    else
                    {
                        break;
                    }



                    // This is progress within the current sample. With ImagesPerSample 4, after
                    // the first frame 3 are left and the bar shows 100 * (4 - 3) / 4 = 25.
                    imagesLeftInSample--;
                    UiControls.Instance.Update_Progress_Bar(100.0 *
                                                            (AppService.Instance.ImagesPerSample - imagesLeftInSample) /
                                                            AppService.Instance.ImagesPerSample);
                    if (imagesLeftInSample <= 0)
                    {
                        // Walks the frames of the sample just finished. With ImagesPerSample 3 and
                        // imageCounter 5, it covers indices 3, 4 and 5.
                        for (var currentSample = imageCounter - (AppService.Instance.ImagesPerSample - 1);
                             currentSample < imageCounter + 1;
                             currentSample++)
                        {
                            // calculate averages for each ROI


                            for (var roiCounter = 0; roiCounter < currentDevice.NumberOfIdRoIs; roiCounter++)
                            {
                                if (currentDevice.RoiLocations == null)
                                {
                                    throw new Exception("ROI location data is missing, cannot continue measurement.");
                                }
                                
                                // The third entry of each ROI location picks the direction: 1 or 2
                                // is horizontal and 3 or 4 is vertical. Any other value adds to
                                // neither sum nor counter.
                                switch (currentDevice.RoiLocations[roiCounter][2])
                                {
                                    case 1:
                                    case 2:
                                        // horizontal rois
                                        try
                                        {
                                            // The empty catch lets the loop go on past a value
                                            // that cannot be read, and the ROI is still counted
                                            // below.
                                            tempHhAverage += hazeResults[currentSample].Values[roiCounter];
                                            tempShAverage += sharpnessResults[currentSample].Values[roiCounter];
                                            tempChAverage += MetricCalculations.Convert_Sharpness_To_Clarity(
                                                sharpnessResults[currentSample].Values[roiCounter]);
                                            tempWhAverage += wavinessResults[currentSample].Values[roiCounter];
                                        }
                                        catch
                                        {
                                        }

                                        horizontalRoiCounter++;
                                        break;
                                    case 3:
                                    case 4:
                                        // vertical rois
                                        try
                                        {
                                            tempHvAverage += hazeResults[currentSample].Values[roiCounter];
                                            tempSvAverage += sharpnessResults[currentSample].Values[roiCounter];
                                            tempCvAverage += MetricCalculations.Convert_Sharpness_To_Clarity(
                                                sharpnessResults[currentSample].Values[roiCounter]);
                                            tempWvAverage += wavinessResults[currentSample].Values[roiCounter];
                                        }
                                        catch
                                        {
                                        }

                                        verticalRoiCounter++;
                                        break;
                                }
                                
                            }

                            // Each direction sum becomes a mean over its ROIs; for example,
                            // horizontal hazes of 1.0 and 3.0 give 2.0.
                            tempHhAverage /= horizontalRoiCounter;
                            tempHvAverage /= verticalRoiCounter;
                            tempShAverage /= horizontalRoiCounter;
                            tempSvAverage /= verticalRoiCounter;
                            tempChAverage /= horizontalRoiCounter;
                            tempCvAverage /= verticalRoiCounter;
                            tempWhAverage /= horizontalRoiCounter;
                            tempWvAverage /= verticalRoiCounter;
                            // Failed direction readings are zeroed before they join the totals.
                            if (tempShAverage == 0.0)
                            {
                                tempChAverage = 0.0;
                                tempWhAverage = 0.0;
                            }

                            if (tempSvAverage == 0.0)
                            {
                                tempCvAverage = 0.0;
                                tempWvAverage = 0.0;
                            }

                            // The combined value is the plain mean of the two direction means.
                            // Horizontal 2.0 and vertical 4.0 give (2.0 + 4.0) / 2 = 3.0, whatever
                            // the number of ROIs in each direction.
                            tempHAverage += tempHhAverage;
                            tempSAverage += tempShAverage;
                            tempCAverage += tempChAverage;
                            tempWAverage += tempWhAverage;
                            tempHAverage += tempHvAverage;
                            tempSAverage += tempSvAverage;
                            tempCAverage += tempCvAverage;
                            tempWAverage += tempWvAverage;
                            tempHAverage /= 2;
                            tempSAverage /= 2;
                            tempCAverage /= 2;
                            tempWAverage /= 2;
                            // if there were failures in readings then don't include
                            if (tempSAverage == 0.0)
                            {
                                tempCAverage = 0.0;
                                tempWAverage = 0.0;
                            }

                            hAverage += tempHAverage;
                            // The sample's transmission comes only from entry 6 of each frame's
                            // transmission values, not from the direction split used for the other
                            // metrics.
                            tAverage += transmissionResults[currentSample].Values[6];
                            sAverage += tempSAverage;
                            cAverage += tempCAverage;
                            wAverage += tempWAverage;


                            // The working values and counters must be zeroed because the next
                            // frame accumulates into them with +=.
                            tempHAverage = 0;
                            tempHhAverage = 0;
                            tempHvAverage = 0;
                            tempSAverage = 0;
                            tempShAverage = 0;
                            tempSvAverage = 0;
                            tempCAverage = 0;
                            tempChAverage = 0;
                            tempCvAverage = 0;
                            tempWAverage = 0;
                            tempWhAverage = 0;
                            tempWvAverage = 0;
                            verticalRoiCounter = 0;
                            horizontalRoiCounter = 0;
                        }

                        UiControls.Instance.Update_Progress_Bar(90);
                        // All frames of the sample have been summed by now, so dividing by
                        // ImagesPerSample turns each sum into the sample mean.
                        hAverage /= AppService.Instance.ImagesPerSample;
                        tAverage /= AppService.Instance.ImagesPerSample;
                        sAverage /= AppService.Instance.ImagesPerSample;
                        cAverage /= AppService.Instance.ImagesPerSample;
                        wAverage /= AppService.Instance.ImagesPerSample;

                        // Each array has seven slots, indexed by ROI number.
                        var averageRoiSharpnessValues = new double[7];
                        var averageRoiClarityValues = new double[7];
                        var averageRoiTransValues = new double[7];
                        var averageRoiHazeValues = new double[7];
                        var averageRoiWavinessValues = new double[7];
                        // Indexes imageCounter - sampleCounter, which gives the same frames as the
                        // loop above in reverse order. With imageCounter 5 and ImagesPerSample 3,
                        // that is frames 5, 4 and 3.
                        for (var sampleCounter = 0; sampleCounter < AppService.Instance.ImagesPerSample; sampleCounter++)
                        {
                            // Each metric has its own try, so a failure while reading one metric's
                            // values for a frame skips only that metric's remaining adds for that
                            // frame.
                            try
                            {
                                averageRoiSharpnessValues[0] += sharpnessResults[imageCounter - sampleCounter].Values[0];
                                averageRoiSharpnessValues[1] += sharpnessResults[imageCounter - sampleCounter].Values[1];
                                averageRoiSharpnessValues[2] += sharpnessResults[imageCounter - sampleCounter].Values[2];
                                averageRoiSharpnessValues[3] += sharpnessResults[imageCounter - sampleCounter].Values[3];
                                averageRoiSharpnessValues[4] += sharpnessResults[imageCounter - sampleCounter].Values[4];
                                averageRoiSharpnessValues[5] += sharpnessResults[imageCounter - sampleCounter].Values[5];
                                averageRoiSharpnessValues[6] += sharpnessResults[imageCounter - sampleCounter].Values[6];
                            }
                            catch
                            {
                            }

                            try
                            {
                                averageRoiClarityValues[0] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[0]);
                                averageRoiClarityValues[1] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[1]);
                                averageRoiClarityValues[2] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[2]);
                                averageRoiClarityValues[3] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[3]);
                                averageRoiClarityValues[4] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[4]);
                                averageRoiClarityValues[5] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[5]);
                                averageRoiClarityValues[6] += MetricCalculations.Convert_Sharpness_To_Clarity(
                                    sharpnessResults[imageCounter - sampleCounter].Values[6]);
                            }
                            catch
                            {
                            }

                            try
                            {
                                averageRoiHazeValues[0] += hazeResults[imageCounter - sampleCounter].Values[0];
                                averageRoiHazeValues[1] += hazeResults[imageCounter - sampleCounter].Values[1];
                                averageRoiHazeValues[2] += hazeResults[imageCounter - sampleCounter].Values[2];
                                averageRoiHazeValues[3] += hazeResults[imageCounter - sampleCounter].Values[3];
                                averageRoiHazeValues[4] += hazeResults[imageCounter - sampleCounter].Values[4];
                                averageRoiHazeValues[5] += hazeResults[imageCounter - sampleCounter].Values[5];
                                averageRoiHazeValues[6] += hazeResults[imageCounter - sampleCounter].Values[6];
                            }
                            catch
                            {
                            }

                            try
                            {
                                // Transmission sums six entries here, while entry 6 already fed
                                // tAverage above.
                                averageRoiTransValues[0] += transmissionResults[imageCounter - sampleCounter].Values[0];
                                averageRoiTransValues[1] += transmissionResults[imageCounter - sampleCounter].Values[1];
                                averageRoiTransValues[2] += transmissionResults[imageCounter - sampleCounter].Values[2];
                                averageRoiTransValues[3] += transmissionResults[imageCounter - sampleCounter].Values[3];
                                averageRoiTransValues[4] += transmissionResults[imageCounter - sampleCounter].Values[4];
                                averageRoiTransValues[5] += transmissionResults[imageCounter - sampleCounter].Values[5];
                            }
                            catch
                            {
                            }

                            try
                            {
                                averageRoiWavinessValues[0] += wavinessResults[imageCounter - sampleCounter].Values[0];
                                averageRoiWavinessValues[1] += wavinessResults[imageCounter - sampleCounter].Values[1];
                                averageRoiWavinessValues[2] += wavinessResults[imageCounter - sampleCounter].Values[2];
                                averageRoiWavinessValues[3] += wavinessResults[imageCounter - sampleCounter].Values[3];
                                averageRoiWavinessValues[4] += wavinessResults[imageCounter - sampleCounter].Values[4];
                                averageRoiWavinessValues[5] += wavinessResults[imageCounter - sampleCounter].Values[5];
                                averageRoiWavinessValues[6] += wavinessResults[imageCounter - sampleCounter].Values[6];
                            }
                            catch
                            {
                            }
                        }

                        // Per-ROI means are rounded to two decimals. With ImagesPerSample 3, a
                        // sharpness sum of 2.0 gives 0.67.
                        for (var roi = 0; roi < currentDevice.NumberOfIdRoIs; roi++)
                        {
                            averageRoiSharpnessValues[roi] /= AppService.Instance.ImagesPerSample;
                            averageRoiClarityValues[roi] /= AppService.Instance.ImagesPerSample;
                            averageRoiHazeValues[roi] /= AppService.Instance.ImagesPerSample;
                            averageRoiWavinessValues[roi] /= AppService.Instance.ImagesPerSample;

                            averageRoiSharpnessValues[roi] = Math.Round(averageRoiSharpnessValues[roi], 2);
                            averageRoiClarityValues[roi] = Math.Round(averageRoiClarityValues[roi], 2);
                            averageRoiHazeValues[roi] = Math.Round(averageRoiHazeValues[roi], 2);
                            averageRoiWavinessValues[roi] = Math.Round(averageRoiWavinessValues[roi], 2);
                            // if there were failures in readings then don't include
                            if (averageRoiSharpnessValues[roi] == 0.0)
                            {
                                // The test runs on the rounded value, so a sharpness mean under
                                // 0.005 also clears this ROI's clarity and waviness.
                                averageRoiClarityValues[roi] = 0.0;
                                averageRoiWavinessValues[roi] = 0.0;
                            }
                        }

                        // Transmission ROI means run over NumberOfTransRoIs slots rather than
                        // NumberOfIdRoIs, and are rounded to one decimal.
                        for (var roi = 0; roi < currentDevice.NumberOfTransRoIs; roi++)
                        {
                            averageRoiTransValues[roi] /= AppService.Instance.ImagesPerSample;
                            averageRoiTransValues[roi] = Math.Round(averageRoiTransValues[roi], 1);
                        }

                        UiControls.Instance.Update_Progress_Bar(100);
                        // Diffuse transmission comes from the sample's haze mean, and total
                        // transmission from the transmission mean combined with that diffuse
                        // result.
                        var diffuseResults = MetricCalculations.CalculateDiffuseTransmission(hAverage);
                        var totalResult = MetricCalculations.CalculateTotalTransmission(tAverage, diffuseResults);

                        // The image shown is the last frame of the sample, read back from the
                        // shared buffer, turned 180 degrees and cropped for the device.
                        UiControls.Instance.Display_Results(currentDevice, sAverage, cAverage, hAverage, tAverage, diffuseResults,
                            totalResult, wAverage,
                            averageRoiSharpnessValues, averageRoiClarityValues, averageRoiTransValues,
                            averageRoiHazeValues,
                            averageRoiWavinessValues,
                            ImageProcessing.CreateABitmapImageWithCrop(
                                ImageProcessing.RotateImage180(ImageProcessing.MeasurementImageBuffer,
                                    currentDevice.CameraWidth,
                                    currentDevice.CameraHeight), currentDevice),
                            EthernetCommunications.UserData);
                        // Resetting the sample sums and the countdown lets the next
                        // ImagesPerSample frames form a fresh sample.
                        hAverage = 0;
                        tAverage = 0;
                        sAverage = 0;
                        cAverage = 0;
                        wAverage = 0;
                        imagesLeftInSample = AppService.Instance.ImagesPerSample;
                        // No wait follows the final frame, so the loop ends right after the last
                        // display.
                        if (imageCounter != numOfImages - 1)
                        {
                            await SoundBoardService.Instance.SampleComplete();
                            var delayIncrement = 100.0 / imageDelay;

                            UiControls.Instance.Update_Status_Text("Waiting...");
                            // Each step advances the counter by 10 and sleeps 10 ms, so imageDelay
                            // works out as a wait in milliseconds. A value of 1000 gives 100
                            // steps, about one second, with the bar moving from 0.1 to 99.1 in
                            // steps of 1.0.
                            for (var currentDelay = 1; currentDelay < imageDelay; currentDelay += 10)
                            {
                                // A stop from the UI cuts the wait short, and the outer loop then
                                // breaks at its next status check.
                                if (UiControls.Instance.GeneralUiBindings.MeasurementStatus != "Working")
                                {
                                    break;
                                }

                                UiControls.Instance.Update_Progress_Bar(delayIncrement * currentDelay);
                                // Thread.Sleep holds the thread running this method for each 10 ms
                                // step instead of yielding it.
                                System.Threading.Thread.Sleep(10);
                            }
                        }

                        // These arrays are assigned after every sample, so each sample replaces
                        // the previous one's and the caller receives only the last.
                        uiMeasurement.HazeRoiValues = averageRoiHazeValues;
                        uiMeasurement.SharpnessRoiValues = averageRoiSharpnessValues;
                        uiMeasurement.TransmissionRoiValues = averageRoiTransValues;
                        uiMeasurement.WavinessRoiValues = averageRoiWavinessValues;
                        uiMeasurement.ClarityRoiValues = averageRoiClarityValues;
                    }
                }
                catch (Exception e)
                {
                    // A missing frame or missing tare data would fail again on every retry, so the
                    // error is shown and the measurement stops as a stop press ends it.
                    _loggingService.Log("Measurement stopped - " + e.Message);
                    _messageBoxService.ShowError(e.Message);
                    UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Stopping";
                    break;
                }
            }

            // Holds the per-ROI values of the last sample completed before the loop ended, whether
            // it ran out, was stopped or failed.
            return uiMeasurement;
        }

        #endregion
    }
}
