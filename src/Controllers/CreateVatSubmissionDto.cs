/*
 * Holds a submission name and a start and end date as a plain request body; nothing here checks
 * that EndDate falls after StartDate or that the name is set.
 */
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Backend.Controllers
{
    public class CreateVatSubmissionDto
    {
        public string SubmissionName { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
